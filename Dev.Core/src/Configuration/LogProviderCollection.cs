/*
 * Provider collection that returns providers by name, typed as BaseLogProvider.
 */
using System.Configuration.Provider;
using Dev.Core.Logs.Providers;

namespace Dev.Core.Configuration
{
    public class LogProviderCollection : ProviderCollection
    {
        public BaseLogProvider this[string name]
        {
            get
            {
                return (BaseLogProvider)base[name];
            }
        }

        /// <summary>
        /// A missing name yields null from the base indexer, so Contains returns false rather than
        /// throwing.
        /// </summary>
        public bool Contains(string name)
        {
            BaseLogProvider provider = this[name];
            
            return provider != null;
        }
    }
}
