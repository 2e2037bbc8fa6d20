/*
 * Describes the log configuration section: a default provider name plus a providers list, where
 * each entry names a provider type and its settings. SectionHandler reads a plain name/value
 * section into a NameValueCollection, the type Translator casts its section to.
 */
using System.Configuration;
using Dev.Core.Localization;

namespace Dev.Core.Configuration
{
    public class LogProviderConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("default")]
        public string Default
        {
            get
            {
                return this["default"] as string;
            }
        }

        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get
            {
                return this["providers"] as ProviderSettingsCollection;
            }
        }
    }

    public class SectionHandler : NameValueFileSectionHandler
    {
    }
}
