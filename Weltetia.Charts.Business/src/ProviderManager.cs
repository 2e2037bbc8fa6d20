using System;
using Weltetia.Charts.Business.Providers;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Charts.DAL.Providers;

namespace Weltetia.Charts.Business
{
    /// <summary>
    /// Manages providers lifecycle and functionality.
    /// </summary>
    public static class ProviderManager
    {
        /// <summary>
        /// Retrieves a new instance of the provider for specific data source with its configuration.
        /// </summary>
        /// <param name="webPartId">Web part Id.</param>
        /// <param name="name">Optional name of the provider.</param>
        /// <param name="IsDynamicFilter">Optional condition to get query based on  whether the Dynamic filter is checked</param>
        /// <returns>Instance of the IDataProvider.</returns>
        public static IDataProvider GetProvider(string webPartId, string name, string IsDynamicFilter)
        {
            var configuration = string.IsNullOrEmpty(IsDynamicFilter) ?
                new ProviderConfigurationManager(true).Get(webPartId, name) : new ProviderConfigurationManager(true).Get(webPartId, name, IsDynamicFilter);
            if (configuration == null)
            {
                throw new System.Exception(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ChartNotConfigured"), webPartId));
            }
            return GetProvider(configuration);
        }

        /// <summary>
        /// Saves provider state.
        /// </summary>
        /// <param name="configuration">The instance of the ProviderConfiguration</param>
        public static void SaveState(ProviderConfiguration configuration)
        {
            if (string.IsNullOrEmpty(configuration.Name))
            {
                configuration.Name = configuration.WebPartId;
            }

            var manager = new ProviderConfigurationManager(true);
            manager.Save(configuration);
            string key = CacheManager.GenerateKey(configuration.WebPartId, configuration.Name);
            CacheManager.Current.RemoveFromCache(key);
        }


        private static IDataProvider GetProvider(ProviderConfiguration configuration)
        {
            switch (configuration.Type)
            {
                case ProviderType.List:
                    return new ListDataProvider(configuration);                
                case ProviderType.MSSQL:
                    return new MsSqlDataProvider(configuration);
                case ProviderType.Oracle:
                    return new OracleDataProvider(configuration);
                case ProviderType.CSV:
                    return new CsvDataProvider(configuration);
                case ProviderType.BDC:
                    return new BdcDataProvider(configuration);
                case ProviderType.Excel:
                    return new ExcelDataProvider(configuration);
                case ProviderType.ConnectedWebPart:
                    return new ConnectableWebPartsProvider(configuration);
                case ProviderType.ODBC:
                    return new ODBCDataProvider(configuration);
                    
                default:
                    throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_DataProviderNotFound")));
            }
        }
    }
}
