/*
 * Pairs a grid configuration with a data source configuration. The parameterless constructor
 * leaves both null, and the other assigns each argument as given.
 */
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.DataGrid.Components
{
    public class ConfigurationInfo
    {
        public DataGridConfiguration DataGridConfiguration { get; set; }

        public DataSourceConfiguration DataSourceConfiguration { get; set; }

        public ConfigurationInfo()
        {

        }

        public ConfigurationInfo(DataGridConfiguration dataGridConfiguration, DataSourceConfiguration dataSourceConfiguration)
        {
            DataGridConfiguration = dataGridConfiguration;
            DataSourceConfiguration = dataSourceConfiguration;
        }
    }
}
