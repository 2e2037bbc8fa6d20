/*
 * Reads a named setting, returning the default when the key is missing or its value is empty, so
 * an empty attribute in configuration still gets the default.
 */
using System.Collections.Specialized;

namespace Dev.Core.Utils.Extensions
{
    public static class NameValueCollectionsExtensions
    {
        public static string GetValueOrDefault(this NameValueCollection nameValueCollection, string name, string defaultValue)
        {
            string result = defaultValue;
            if (!string.IsNullOrEmpty(nameValueCollection[name]))
            {
                result = nameValueCollection[name];
            }
            return result;
        }
    }
}
