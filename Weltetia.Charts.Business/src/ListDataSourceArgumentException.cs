using System;
using System.Runtime.Serialization;

namespace Weltetia.Charts.Business
{
     /// <summary>
    /// Represents errors that pointing to undefind ID , Title internal names or wrong values for list data source columns mapping.
    /// </summary>
    public class ListDataSourceArgumentException : ArgumentException
    {
        /// <summary>
        /// Initializes a new instance of the ArgumentException class.
        /// </summary>
        public ListDataSourceArgumentException()
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the ArgumentException class with a specified error message.
        /// </summary>
        /// <param name="message"></param>
        public ListDataSourceArgumentException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ArgumentException class with a specified error message 
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ListDataSourceArgumentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ArgumentException class with serialized data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public ListDataSourceArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
