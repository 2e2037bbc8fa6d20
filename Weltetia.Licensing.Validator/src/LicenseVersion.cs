/*
 * Finds the executing assembly's version: first the AssemblyFileVersionAttribute's Version, read
 * through reflection, then the file's ProductVersion, and null when both fail. It also declares
 * the key generator version enumeration.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Weltetia.Licensing.Validator
{
    public static class LicenseVersion
    {
        /// <summary>
        /// Values do not follow name order: KeyGenV2 is 0 and KeyGenV1 is 1, so integer casts map
        /// by these numbers.
        /// </summary>
        public enum eLicenseVersion
        {
            KeyGenV1 = 1,
            KeyGenV2 = 0,
            KeyGenV3 = 2,
            KeyGenV4 = 3
        }

        public static Version GetVersion {
            get {
                try
                {
                    var version = GetCustomAttributeValue<AssemblyFileVersionAttribute>
                        (Assembly.GetExecutingAssembly(), "Version");
                    if (version == null)
                    {
                        // Version's constructor throws on text not in
                        // major.minor[.build[.revision]] form, and the catch below handles that.
                        version = new Version(
                            FileVersionInfo.GetVersionInfo(
                                Assembly.GetExecutingAssembly().Location).ProductVersion);
                    }
                    return version;
                }
                catch (Exception)
                {
                    // Any exception above, from reflection or parsing, retries with ProductVersion
                    // alone and gives null if that throws too.
                    try
                    {
                        return new Version(
                            FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)
                                .ProductVersion);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null assembly, an empty name, no T attribute or an absent property;
        /// otherwise it parses the first attribute's property text.
        /// </summary>
        private static Version GetCustomAttributeValue<T>(Assembly assembly, string propertyName)
            where T : Attribute
        {
            Version result = null;
            if (assembly == null || string.IsNullOrEmpty(propertyName))
                return result;
            var attributes = assembly.GetCustomAttributes(typeof (T), false);
            if (attributes.Length == 0)
                return result;
            var attribute = attributes[0] as T;
            if (attribute == null)
                return result;
            var propertyInfo = attribute.GetType().GetProperty(propertyName);
            if (propertyInfo == null)
                return result;
            var version = propertyInfo.GetValue(attribute, null);
            // A null property value makes ToString throw, which reaches GetVersion's catch.
            if (!string.IsNullOrEmpty(version.ToString()))
                result = new Version(version.ToString());
            return result;
        }
    }
}
