/*
 * Holds shared names: the configuration section Translator reads, application setting keys, and
 * regular expression patterns.
 */
using System.Runtime.CompilerServices;

namespace Dev.Core
{
    public sealed class C
    {
        /// <summary>
        /// Translator reads this once, when its single instance is created, so changes made after
        /// its first use have no effect.
        /// </summary>
        public static string ConfigGroup = "Dev";

        public static class ApplicationSettings
        {
            public const string SmtpServer = "SmtpServer";
            public const string SmtpUserName = "SmtpUserName";
            public const string SmtpPassword = "SmtpPassword";
            public const string SmtpDomain = "SmtpDomain";
            public const string SmtpEnableSsl = "SmptEnableSsl";
        }

        public static class RegularExpressions
        {
            public const string DocFiles = @"(.*?)\.(doc|docx|pdf)$";
            public const string Email = @"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?";
        }
    }
}
