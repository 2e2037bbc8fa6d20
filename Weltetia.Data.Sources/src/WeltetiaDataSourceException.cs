using System;
using Weltetia.Localization;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// Exception class for Weltetia Data Sources.
    /// </summary>
    [Serializable]
    public class WeltetiaDataSourceException : Exception
    {
        /// <summary>
        /// Gets or sets additional information about the exception.
        /// </summary>
        public string AdditionalInformation { get; set; }

        /// <summary>
        /// Initializes WeltetiaDataSourceException.
        /// </summary>
        public WeltetiaDataSourceException()
        {            
        }

        /// <summary>
        /// Initializes WeltetiaDataSourceException.
        /// </summary>
        /// <param name="message">Message of WeltetiaDataSourceException.</param>
        public WeltetiaDataSourceException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes WeltetiaDataSourceException.
        /// </summary>
        /// <param name="message">Message of WeltetiaDataSourceException.</param>
        /// <param name="innerException">Inner exception thrown for reference.</param>
        public WeltetiaDataSourceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes WeltetiaDataSourceException.
        /// </summary>
        /// <param name="info">Informations about serialization events.</param>
        /// <param name="context">Context of streaming serialization.</param>
        public WeltetiaDataSourceException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
