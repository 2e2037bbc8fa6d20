using System;
using Weltetia.Data.Sources;
using Weltetia.Localization;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// Exception class for Invalid Login and Password
    /// </summary>
    [Serializable]
    public class WeltetiaInvalidLoginPasswordException : WeltetiaDataSourceException
    {
        /// <summary>
        /// Initializes WeltetiaInvalidLoginPasswordException
        /// </summary>
        public WeltetiaInvalidLoginPasswordException() { }

        /// <summary>
        /// Initializes WeltetiaInvalidLoginPasswordException
        /// </summary>
        /// <param name="message">Message of WeltetiaInvalidLoginPasswordException</param>
        public WeltetiaInvalidLoginPasswordException(string message) : base(message) { }

        /// <summary>
        /// Initializes WeltetiaInvalidLoginPasswordException
        /// </summary>
        /// <param name="message">Message of WeltetiaInvalidLoginPasswordException</param>
        /// <param name="innerException">Inner exception thrown for reference</param>
        public WeltetiaInvalidLoginPasswordException(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Initializes WeltetiaInvalidLoginPasswordException
        /// </summary>
        /// <param name="info">Informations about serialization events</param>
        /// <param name="context">Context of streaming serialization</param>
        public WeltetiaInvalidLoginPasswordException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
