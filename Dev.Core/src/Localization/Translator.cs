/*
 * Looks up translated texts by key across an ordered list of resource managers, built once from
 * the configuration section named by C.ConfigGroup. The single shared instance is created when the
 * class is first used. If the section is missing, the instance stays uninitialized and every
 * lookup returns its key. Lookups use the current UI culture, and the first manager that holds the
 * key wins.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Dev.Core.Localization
{
    /// <summary>
    /// Class provides methods to get translation values.
    /// </summary>
    public sealed class Translator
    {
        private static readonly Translator instanse = new Translator();
        private ResourceManager[] _resourceManagers;

        private Translator()
        {
            var rMCollection = (NameValueCollection)ConfigurationManager.GetSection(C.ConfigGroup);
            if (rMCollection == null)
            {
                return;
            }

            _resourceManagers = new ResourceManager[rMCollection.Count];

            //Get Resource Managers
            for (int i = 0; i < rMCollection.Count; i++)
            {
                // Each value must read "resource base name, assembly name" with one character
                // after the comma; for "App.Texts, App" the comma sits at 9, giving "App.Texts"
                // and, from index 11, "App". A value with no comma makes Substring throw, which
                // callers see as a type initialization failure.
                int firstCommaIndex = rMCollection[i].IndexOf(',');
                string resourceName = rMCollection[i].Substring(0, firstCommaIndex).Trim();
                string assemblyName = rMCollection[i].Substring(firstCommaIndex + 2, rMCollection[i].Length - firstCommaIndex - 2).Trim();

                Assembly _assemblyToLoad = Assembly.Load(assemblyName);
                _resourceManagers[i] = new ResourceManager(resourceName, _assemblyToLoad);
            }
        }

        public static Translator Instanse
        {
            get
            {
                return instanse;
            }
        }

        public bool Initialized
        {
            get 
            {
                return _resourceManagers != null && _resourceManagers.Length > 0;
            }
        }

        public string GetValue(string key)
        {
            if (!Initialized)
            {
                return key;
            }

            foreach (ResourceManager rManager in _resourceManagers)
            {
                string result = rManager.GetString(key, CultureInfo.CurrentUICulture);
                if (result != null)
                {
                    return result;
                }
            }

            return key;
        }

        public string GetValue(string key, string defaultValue)
        {
            string result = this.GetValue(key);

            // A translation identical to its key counts as not found, so the default is returned
            // in that case too.
            return result == key ? defaultValue : result;
        }

        public string GetEnumValue(Enum value)
        {
            string key = String.Format("{0}.{1}", value.GetType(), value);

            return this.GetValue(key);
        }
    }
}
