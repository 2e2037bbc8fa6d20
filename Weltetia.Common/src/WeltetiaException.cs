/*
 * General product error that adds a free-text AdditionalInfo field to the standard message,
 * wrapped-cause and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Weltetia.Common
{
    public class WeltetiaException : Exception
    {
        /// <summary>
        /// Only the parameterless constructor sets this to an empty string; the other constructors
        /// leave it null.
        /// </summary>
        public string AdditionalInfo;
        public WeltetiaException()
            : base()
        {
            AdditionalInfo = "";
        }
        public WeltetiaException(string message)
            : base(message)
        {
        }
        public WeltetiaException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public WeltetiaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
