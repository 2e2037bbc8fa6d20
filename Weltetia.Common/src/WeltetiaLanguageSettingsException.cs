/*
 * Language-settings error that forwards each constructor's arguments unchanged to the general
 * product error.
 */
using System;
using System.Runtime.Serialization;

namespace Weltetia.Common
{
    public class WeltetiaLanguageSettingsException : WeltetiaException
    {
        /// <summary>
        /// Hides the inherited AdditionalInfo: a WeltetiaException reference reads the base field
        /// instead, and no constructor here sets this one.
        /// </summary>
        public string AdditionalInfo;
        public WeltetiaLanguageSettingsException()
            : base()
        {
        }
        public WeltetiaLanguageSettingsException(string message)
            : base(message)
        {
        }
        public WeltetiaLanguageSettingsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        public WeltetiaLanguageSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
