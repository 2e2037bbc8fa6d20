/*
 * Holds a chart's exported configuration as a list title, a web part ID and five arrays of
 * SharePoint lookup values. The constructor copies each incoming SPFieldLookupValueCollection into
 * a new array. Later changes to those collections therefore do not reach this object, though each
 * SPFieldLookupValue element is the same object as in the source.
 */
using System.Collections.Generic;

using Microsoft.SharePoint;

using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Operations;

namespace Weltetia.Charts.DAL.Exporters
{
    public class ExportedChartConfiguration
    {
        #region  Public Properties

        public string ListTitle { get; set; }
        public string WebPartId { get; set; }
        public SPFieldLookupValue[] ProviderConfigurationData { get; set; }
        public SPFieldLookupValue[] ChartConfigurationData { get; set; }
        public SPFieldLookupValue[] DataSetData { get; set; }
        public SPFieldLookupValue[] OperationData { get; set; }
        public SPFieldLookupValue[] AggregateCaseData { get; set; }

        #endregion

        #region  Contructors

        public ExportedChartConfiguration(string listTitle, string webPartId, SPFieldLookupValueCollection providerConfigurationData,
                                            SPFieldLookupValueCollection chartConfigurationData, SPFieldLookupValueCollection dataSetData,
                                            SPFieldLookupValueCollection operationData, SPFieldLookupValueCollection aggregateCaseData)
        {
            ListTitle = listTitle;
            WebPartId = webPartId;
            // Every collection argument must be non-null, because List<T>'s constructor throws
            // ArgumentNullException on null. A group with no values has to be passed as an empty
            // collection.
            ProviderConfigurationData = new List<SPFieldLookupValue>(providerConfigurationData).ToArray();
            ChartConfigurationData = new List<SPFieldLookupValue>(chartConfigurationData).ToArray();
            DataSetData = new List<SPFieldLookupValue>(dataSetData).ToArray();
            OperationData = new List<SPFieldLookupValue>(operationData).ToArray();
            AggregateCaseData = new List<SPFieldLookupValue>(aggregateCaseData).ToArray();
        }

        #endregion

    }
}
