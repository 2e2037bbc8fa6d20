using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Caching;

namespace Weltetia.Charts.Business
{
    public class CacheManager
    {
        private static readonly CacheManager _current = new CacheManager();

        protected CacheManager()
        {
        }

        #region "Properties"

        public static CacheManager Current
        {
            get { return _current; }
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Adds a Data Table to the cache
        /// </summary>
        public void AddToCache(String webPartId, String providerName, DataTable data)
        {
            if (data == null)
            {
                return;
            }

            var key = GenerateKey(webPartId, providerName);
            var duration = Weltetia.Charts.DAL.SettingsHelper.GetSettingInt32(GenerateDurationKey(webPartId));
            HttpContext.Current.Cache.Insert(key, data, null, DateTime.Now.AddMinutes(duration), TimeSpan.Zero);
        }

        /// <summary>
        /// Adds an object to the cache
        /// </summary>
        public void AddToCache<T>(String webPartId, String providerName, T data)
        {
            if (data == null)
            {
                return;
            }

            var key = GenerateKey(webPartId, providerName);
            var duration = Weltetia.Charts.DAL.SettingsHelper.GetSettingInt32(GenerateDurationKey(webPartId));
            HttpContext.Current.Cache.Insert(key, data, null, DateTime.Now.AddMinutes(duration), TimeSpan.Zero);
        }

        /// <summary>
        /// Determines whether the cache contains the specified key
        /// </summary>
        public Boolean Contains(String key)
        {
            if (HttpContext.Current.Cache[key] != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a Data Table from the cache based on the specified key
        /// </summary>
        public DataTable Get(String key)
        {
            return (DataTable)HttpContext.Current.Cache[key];
        }

        /// <summary>
        /// Returns an object from the cache based on the specified key
        /// </summary>
        public T Get<T>(String key)
        {
            return (T)HttpContext.Current.Cache[key];
        }

        /// <summary>
        /// Removes a cache item based on the specified key
        /// </summary>
        public void RemoveFromCache(String key)
        {
            if (Contains(key))
            {
                HttpContext.Current.Cache.Remove(key);
            }
        }

        /// <summary>
        /// Generates a data cache key
        /// </summary>
        public static String GenerateKey(String webPartId, String providerName)
        {
            return String.Format("{0}_{1}", webPartId, providerName);
        }

        /// <summary>
        /// Generates a key used to store whether or not caching is enabled
        /// </summary>
        public static String GenerateEnabledKey(String webPartId)
        {
            return String.Format("{0}_Enabled", webPartId);
        }

        /// <summary>
        /// Generates a key used to store the duration of the cache
        /// </summary>
        public static String GenerateDurationKey(String webPartId)
        {
            return String.Format("{0}_CacheDuration", webPartId);
        }

        /// <summary>
        /// Generates a key used to store whether or not auto refresh is enabled
        /// </summary>
        public static String GenerateAutoRefreshEnabledKey(String webPartId)
        {
            return String.Format("{0}_EnableAutoUpdate", webPartId);
        }

        /// <summary>
        /// Generates a key used to store the auto refresh interval
        /// </summary>
        public static String GenerateIntervalKey(String webPartId)
        {
            return String.Format("{0}_RefreshInterval", webPartId);
        }

        #endregion
    }
}
