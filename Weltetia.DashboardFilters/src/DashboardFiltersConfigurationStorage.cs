/*
 * Loads and saves a filters web part's configuration as a JSON string through
 * DashboardFiltersWPPropertyManager. Get returns null when nothing is stored.
 */
using Newtonsoft.Json;

namespace Weltetia.DashboardFilters
{
    /// <summary>
    /// The filters' configuration, kept as JSON in the web part's WP_DashboardFiltersConfiguration.
    /// </summary>
    public class DashboardFiltersConfigurationStorage
    {
        public DashboardFiltersConfiguration Get(string webPartId)
        {
            var configuration = DashboardFiltersWPPropertyManager.GetChanges(webPartId);
            return string.IsNullOrEmpty(configuration) ? null : JsonConvert.DeserializeObject<DashboardFiltersConfiguration>(configuration);
        }

        /// <summary>
        /// The target web part is found by configuration.WebPartID, so that id must be set before
        /// saving.
        /// </summary>
        public void Save(DashboardFiltersConfiguration configuration)
        {
            DashboardFiltersWPPropertyManager.SaveChanges(configuration.WebPartID, JsonConvert.SerializeObject(configuration));
        }
    }
}
