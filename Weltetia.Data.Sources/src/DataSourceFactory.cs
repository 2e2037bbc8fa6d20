/*
 * Maps the Type of a DataSourceConfiguration to the matching data source class and constructs that
 * class with the same configuration. Only the eight listed types are handled. Any other value
 * throws a WeltetiaDataSourceException with a localized message, and a null configuration fails
 * with NullReferenceException when Type is read.
 */
#region

using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;

#endregion

namespace Weltetia.Data.Sources
{
    /// <summary>
    ///
    /// </summary>
    public static class DataSourceFactory
    {
        #region Public Methods

        /// <summary>
        ///
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static IDataSource GetDataSource(DataSourceConfiguration configuration)
        {
            // Each call builds a new instance, and nothing is cached or shared. DataTableSource
            // has no case here because its constructor also needs a DataTable.
            switch (configuration.Type)
            {
                case DataSourceType.ODBC:
                    return new ODBCDataSource(configuration);
                case DataSourceType.Excel:
                    return new ExcelDataSource(configuration);
                case DataSourceType.CSV:
                    return new CSVDataSource(configuration);
                case DataSourceType.BDC:
                    return new BdcDataSource(configuration);
                case DataSourceType.SPList:
                    return new SPListDataSource(configuration);
                case DataSourceType.MSSQL:
                    return new MsSqlDataSource(configuration);
                case DataSourceType.Oracle:
                    return new OracleDataSource(configuration);
                case DataSourceType.ConnectedWebPart:
                    return new ConnectableWebPartSource(configuration);

                default:
                    throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString(
                            "Exception_DataProviderNotFound"));
            }
        }

        #endregion
    }
}
