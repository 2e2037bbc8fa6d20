/*
 * Stores and reads per-site settings as strings in the current web's property bag. The web is
 * located through SPContext, so these methods need a SharePoint request context, and they run
 * under elevated privileges. SetSetting writes value.ToString() and saves the bag. The private
 * GetSetting reads the raw string, and the typed getters parse it and fall back to a fixed value
 * when the key is absent or empty.
 */
namespace Weltetia.Charts.DAL
{
    using Microsoft.SharePoint;

    /// <summary>
    /// The class that provides setting helper methods
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Gets the setting int32.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>returns the result as int datatype</returns>
        public static int GetSettingInt32(string key)
        {
            string setting = GetSetting(key);
            if (string.IsNullOrEmpty(setting))
            {
                // A missing or empty setting yields 15. Any other text goes to int.Parse, which
                // throws FormatException for "abc" and OverflowException beyond the Int32 range.
                return 15;
            }

            return int.Parse(setting);
        }

        /// <summary>
        /// Gets the setting boolean.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>returns the result as Boolean datatype</returns>
        public static bool GetSettingBoolean(string key)
        {
            string setting = GetSetting(key);
            if (string.IsNullOrEmpty(setting))
            {
                return false;
            }

            // A missing setting yields false. bool.Parse accepts "True" or "false" in any casing
            // but throws for "1" or "yes".
            return bool.Parse(setting);
        }

        /// <summary>
        /// Sets the setting.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public static void SetSetting(string key, object value)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // The site and web are reopened by ID inside the elevated delegate so they carry
                // the elevated rights; using disposes them afterwards.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        // Stored as text, so true is saved as "True", which GetSettingBoolean
                        // parses back.
                        web.Properties[key] = value.ToString();
                        web.Properties.Update();
                    }
                }
            });
        }

        /// <summary>
        /// Gets the setting.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Returns the setting</returns>
        private static string GetSetting(string key)
        {
            // Captured outside the lambda because the elevated delegate cannot return a value.
            string currentWeb = string.Empty;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        currentWeb = web.Properties[key];
                    }
                }
            });

            return currentWeb;
        }
    }
}
