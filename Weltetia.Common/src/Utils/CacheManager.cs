/*
 * Holds data tables in the ASP.NET application cache, which every request in the app domain
 * shares, through the single instance exposed by Current. An entry expires at an absolute time a
 * set number of minutes after insertion and is never renewed by reads.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Caching;

namespace Weltetia.Common.Utils
{
    /// <summary>
    /// Keeps data tables in the application's cache for a number of minutes.
    /// </summary>
    public class CacheManager
    {
        private static readonly CacheManager _current = new CacheManager();

        protected CacheManager()
        {
        }

        public static CacheManager Current
        {
            get { return _current; }
        }

        public bool Contains(string key)
        {
            return HttpRuntime.Cache[key] != null;
        }

        public DataTable Get(string key)
        {
            // Returns null for a missing or expired key. A value of another type under the key
            // throws InvalidCastException.
            return (DataTable)HttpRuntime.Cache[key];
        }

        /// <summary>
        /// A null table is ignored, so Contains stays false for that key. Insert replaces an
        /// existing entry and restarts its expiry.
        /// </summary>
        public void AddToCache(string key, DataTable data, int durationInMinutes)
        {
            if (data == null)
            {
                return;
            }
            HttpRuntime.Cache.Insert(key, data, null, DateTime.Now.AddMinutes(durationInMinutes), Cache.NoSlidingExpiration);
        }

        public void RemoveFromCache(string key)
        {
            if (Contains(key))
            {
                HttpRuntime.Cache.Remove(key);
            }
        }
    }
}
