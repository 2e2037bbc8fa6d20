/*
 * Loads and saves one web part's grid configuration as JSON through DataGridWPPropertyManager,
 * stored under the grid-configuration type.
 */
using Weltetia.Data.Sources.Configuration;
using Newtonsoft.Json;
using System.Web;

namespace Weltetia.DataGrid
{
    public class DataGridConfigurationStorage
    {
        public DataGridConfiguration Get(string webPartId)
        {
            DataGridConfiguration configuration = null;

            var Configuration = DataGridWPPropertyManager.GetChanges(webPartId, DataGridWPPropertyManager.ConfigurationType.GridConfiguration);
            // Get returns null when nothing, or an empty string, is stored, so callers must handle
            // a missing configuration.
            if (!string.IsNullOrEmpty(Configuration))
            {
                configuration = JsonConvert.DeserializeObject<DataGridConfiguration>(Configuration);
            }

            return configuration;
        }

        public void Save(DataGridConfiguration configuration)
        {
            var Configuration = JsonConvert.SerializeObject(configuration);
            // The storage key is the configuration's own WebPartID, so that must be set before
            // saving.
            DataGridWPPropertyManager.SaveChanges(configuration.WebPartID, Configuration, DataGridWPPropertyManager.ConfigurationType.GridConfiguration);
        }
    }
}
