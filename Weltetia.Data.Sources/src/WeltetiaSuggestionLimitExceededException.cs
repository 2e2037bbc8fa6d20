using System;
using Weltetia.Data.Sources;
using Weltetia.Localization;

namespace Weltetia.Data.Sources
{
    /// <summary>
    /// Exception class for Suggestion limit exceeded
    /// </summary>
    [Serializable]
    public class WeltetiaSuggestionLimitExceededException : WeltetiaDataSourceException
    {
        /// <summary>
        /// Initializes WeltetiaSuggestionLimitExceededException
        /// </summary>
        public WeltetiaSuggestionLimitExceededException() { }

        /// <summary>
        /// Initializes WeltetiaSuggestionLimitExceededException
        /// </summary>
        /// <param name="message">Message of WeltetiaSuggestionLimitExceededException</param>
        public WeltetiaSuggestionLimitExceededException(string message) : base(message) { }

        /// <summary>
        /// Initializes WeltetiaSuggestionLimitExceededException
        /// </summary>
        /// <param name="message">Message of WeltetiaSuggestionLimitExceededException</param>
        /// <param name="innerException">Inner exception thrown for reference</param>
        public WeltetiaSuggestionLimitExceededException(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Initializes WeltetiaSuggestionLimitExceededException
        /// </summary>
        /// <param name="info">Informations about serialization events</param>
        /// <param name="context">Context of streaming serialization</param>
        public WeltetiaSuggestionLimitExceededException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
