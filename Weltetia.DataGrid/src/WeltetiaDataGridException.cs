/*
 * Defines an exception type for the data grid that adds an optional free-text detail field to the
 * usual exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Weltetia.DataGrid
{
    public class WeltetiaDataGridException : Exception
    {
        /// <summary>
        /// No constructor assigns this, so it is null until a caller sets it.
        /// </summary>
        public string AdditionalInformation { get; set; }

        public WeltetiaDataGridException()
        {
            
        }

        public WeltetiaDataGridException(string message)
            : base(message)
        {
            
        }

        public WeltetiaDataGridException(string message, Exception innerException)
            : base (message, innerException)
        {

        }

        /// <summary>
        /// Used when the exception is rebuilt from serialized data.
        /// </summary>
        public WeltetiaDataGridException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
