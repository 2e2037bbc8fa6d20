/*
 * Routes log calls to the configured providers. The static constructor reads the LogProvider
 * configuration section once, creating and initializing each listed provider and remembering the
 * default provider name. Log sends to that default provider only, while LogToAll sends to every
 * provider in configuration order. All state is static and shared across the process.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using Dev.Core.Configuration;
using Dev.Core.Logs.Providers;

namespace Dev.Core.Logs
{
    /// <summary>
    /// Values start at 1, so an uninitialized LogType is 0 and matches neither member.
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Error message
        /// </summary>
        Error = 1,

        /// <summary>
        /// Info message
        /// </summary>
        Info = 2,

        /// <summary>
        /// Exception message
        /// </summary>
        Exception = 3
    }

    public class LogProviderManager
	{
		private const string ProviderSectionName = "LogProvider";
		private const string ProviderNoTypeName = "ProviderNoTypeName";
        private const string ProviderMustImplementType = "ProviderMustImplementType";

        private static string defaultProviderName;
        private static readonly LogProviderCollection providers;

        #region Constructors

        public LogProviderManager()
        {
            Initialize();
        }

        static LogProviderManager()
        {
            providers = new LogProviderCollection();

            Initialize();
        }

        #endregion

        #region Private methods

        private static void Initialize()
        {
            // If the section is absent, no providers are loaded and every logging call does
            // nothing.
            LogProviderConfiguration config = ConfigurationManager.GetSection(ProviderSectionName) as LogProviderConfiguration;
            if (config != null)
            {
                defaultProviderName = config.Default;

                foreach (ProviderSettings settings in config.Providers)
                {
                    if (providers.Contains(settings.Name))
                    {
                        continue;
                    }
                    var provider = InitializeProvider(settings, typeof(BaseLogProvider));
                    providers.Add(provider);
                }
            }
        }

        private static ProviderBase InitializeProvider(ProviderSettings providerSettings, Type providerType)
        {
            ProviderBase provider;
            try
            {
                var typeName = providerSettings.Type == null ? null : providerSettings.Type.Trim();
                if (string.IsNullOrEmpty(typeName))
                {
                    throw new ArgumentException(ProviderNoTypeName);
                }
                // The type name is resolved case-insensitively and must be assembly-qualified
                // unless the type is in the calling assembly or mscorlib; an unresolved name
                // throws here.
                var type = Type.GetType(typeName, true, true);
                if (!providerType.IsAssignableFrom(type))
                {
                    throw new ArgumentException(ProviderMustImplementType);
                }

                provider = (ProviderBase)Activator.CreateInstance(type);
                var coll = providerSettings.Parameters;
                // Parameters are copied into an ordinal collection, so setting names such as
                // fileName or mailTo must match their case exactly.
                var config = new NameValueCollection(coll.Count, StringComparer.Ordinal);

                foreach (string str in coll)
                {
                    config[str] = coll[str];
                }

                provider.Initialize(providerSettings.Name, config);
            }
            catch (Exception exception)
            {
                if (exception is ConfigurationException)
                { throw; }
                // Other failures are rethrown as configuration errors pointing at the file and
                // line of the provider's type attribute; because this runs from the static
                // constructor, callers see a type initialization failure.
                throw new ConfigurationErrorsException(exception.Message, providerSettings.ElementInformation.Properties["type"].Source, providerSettings.ElementInformation.Properties["type"].LineNumber);
            }
            return provider;
        }

        #endregion


        public static void Log(LogType type, string message)
        {
            // With no default name, or a name that matches no loaded provider, the message is
            // dropped.
            if (!String.IsNullOrEmpty(defaultProviderName) && providers.Contains(defaultProviderName))
            {
                providers[defaultProviderName].Log(type, message);
            }
        }

        public static void Log(LogType type, Exception exception)
        {
            if (!String.IsNullOrEmpty(defaultProviderName) && providers.Contains(defaultProviderName))
            {
                providers[defaultProviderName].Log(type, exception);
            }
        }

        public static void LogToAll(LogType type, string message)
        {
            // Each provider must derive from BaseLogProvider or the cast throws; an exception from
            // one provider stops the loop before later providers receive the entry.
            foreach (BaseLogProvider provider in providers)
            {
                provider.Log(type, message);
            }
        }

        public static void LogToAll(LogType type, Exception exception)
        {
            foreach (BaseLogProvider provider in providers)
            {
                provider.Log(type, exception);
            }
        }
    }
}
