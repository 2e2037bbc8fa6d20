/*
 * Loads and saves a data source configuration as JSON through DataGridWPPropertyManager, stored
 * under the data-source configuration type.
 */
using Weltetia.Data.Sources.Configuration;
using Newtonsoft.Json;

namespace Weltetia.DataGrid
{
    public class DataSourceConfigurationStorage
    {
        public DataSourceConfiguration Get(string webPartID)
        {
            DataSourceConfiguration configuration = null;

            var dsConfiguration = DataGridWPPropertyManager.GetChanges(webPartID, DataGridWPPropertyManager.ConfigurationType.DataSourceConfiguration);
            // Returns null when nothing, or an empty string, is stored; DataSourceManager turns
            // that null into an exception.
            if (!string.IsNullOrEmpty(dsConfiguration))
            {
                configuration = JsonConvert.DeserializeObject<DataSourceConfiguration>(dsConfiguration);
            }

            return configuration;
        }

        public void Save(DataSourceConfiguration configuration)
        {
            var jsonConfiguration = JsonConvert.SerializeObject(configuration);
            // Save keys the stored text by the configuration's DataSourceUniqueKey, while Get
            // looks it up by the web part ID it is given.
            DataGridWPPropertyManager.SaveChanges(configuration.DataSourceUniqueKey, jsonConfiguration, DataGridWPPropertyManager.ConfigurationType.DataSourceConfiguration);
        }
    }
}
