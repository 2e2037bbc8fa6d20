using System;
using Weltetia.Data.Sources;
using Weltetia.Localization;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// Exception class for Invalid File Extension
    /// </summary>
    [Serializable]
    public class WeltetiaInvalidFileExtension : WeltetiaDataSourceException
    {
        /// <summary>
        /// Initializes WeltetiaInvalidFileExtension
        /// </summary>
        public WeltetiaInvalidFileExtension() { }

        /// <summary>
        /// Initializes WeltetiaInvalidFileExtension
        /// </summary>
        /// <param name="message">Message of WeltetiaInvalidFileExtension</param>
        public WeltetiaInvalidFileExtension(string message) : base(message) { }

        /// <summary>
        /// Initializes WeltetiaInvalidFileExtension
        /// </summary>
        /// <param name="message">Message of WeltetiaInvalidFileExtension</param>
        /// <param name="innerException">Inner exception thrown for reference</param>
        public WeltetiaInvalidFileExtension(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Initializes WeltetiaInvalidFileExtension
        /// </summary>
        /// <param name="info">Informations about serialization events</param>
        /// <param name="context">Context of streaming serialization</param>
        public WeltetiaInvalidFileExtension(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
