/*
 * Turns a web part ID into a live data source by loading its stored data source configuration. It
 * throws a localized WeltetiaDataSourceException when none is stored, and otherwise lets
 * DataSourceFactory build the source from that configuration.
 */
using Weltetia.Data.Sources;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;

namespace Weltetia.DataGrid
{
    public static class DataSourceManager
    {
        public static IDataSource GetDataSource(string webPartID)
        {
            DataSourceConfiguration dataSourceConfiguration = new DataSourceConfigurationStorage().Get(webPartID);
            if (dataSourceConfiguration == null) throw new WeltetiaDataSourceException(DataGridLocalizationHelper.Settings.GetLocalizedString("DataGrid_Exception_NotConfigured"));

            return DataSourceFactory.GetDataSource(dataSourceConfiguration);
        }

    }
}
