using System;
using Weltetia.Data.Sources;
using Weltetia.Localization;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// Exception class for Large File Size
    /// </summary>
    [Serializable]
    public class WeltetiaLargeFileSizeException : WeltetiaDataSourceException
    {
        /// <summary>
        /// Initializes WeltetiaLargeFileSizeException
        /// </summary>
        public WeltetiaLargeFileSizeException() { }

        /// <summary>
        /// Initializes WeltetiaLargeFileSizeException
        /// </summary>
        /// <param name="message">Message of WeltetiaLargeFileSizeException</param>
        public WeltetiaLargeFileSizeException(string message) : base(message) { }

        /// <summary>
        /// Initializes WeltetiaLargeFileSizeException
        /// </summary>
        /// <param name="message">Message of WeltetiaLargeFileSizeException</param>
        /// <param name="innerException">Inner exception thrown for reference</param>
        public WeltetiaLargeFileSizeException(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Initializes WeltetiaLargeFileSizeException
        /// </summary>
        /// <param name="info">Informations about serialization events</param>
        /// <param name="context">Context of streaming serialization</param>
        public WeltetiaLargeFileSizeException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
