using Weltetia.Charts.DAL.Charts;
using Weltetia.Common.Extensions;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltetia.Charts.DAL.Managers
{
    /// <summary>
    /// Represents a manager that conducts operations on the data set in the WeltetiaCharts_DataSet list
    /// </summary>
    public class DataSetManager : DataManager
    {
        /// <summary>
        /// A constant that holds the Chart Data Set list attributes.
        /// </summary>
        public static class List
        {
            /// <summary>
            /// The data set list description.
            /// </summary>
            public const string ListDescription = "Chart Data Set";

            /// <summary>
            /// The title that is used for the list.
            /// </summary>
            public const string ListTitle = "WeltetiaCharts_DataSet";

            /// <summary>
            /// The title that was used in a CA. (Only for display purpose - sorting order.)
            /// </summary>
            public const string ListObsoleteTitle = "Data Set";

            /// <summary>
            /// Identifies the DataColumn belonging to a Configuration.
            /// </summary>
            public const string ConfigurationId = "ConfigurationId";

            /// <summary>
            /// Defines the column that should be displayed in a Line/Column/Bar Chart or the Y axis in a Scatter/Bubble.
            /// </summary>
            public const string ColumnName = "ColumnName";

            /// <summary>
            /// Defines the column that should be displayed in the X axis in a Scatter/Bubble.
            /// </summary>
            public const string ColumnNameX = "ColumnNameX";

            /// <summary>
            /// Defines the column that should be displayed in the Z axis in a Bubble.
            /// </summary>
            public const string ColumnNameZ = "ColumnNameZ";

            /// <summary>
            /// Defines attributes of the data.
            /// </summary>
            public const string Attributes = "Attributes";

            /// <summary>
            /// Defines attributes of the operations with data (consolidated field).
            /// </summary>
            public const string DataSetConfiguration = "DataSetConfiguration";
        }

        /// <summary>
        /// Returns the description that is used for the list.
        /// </summary>
        /// <see cref="DataManager.ListDescription"/>
        public override string ListDescription
        {
            get { return DataSetManager.List.ListDescription; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetManager"/> class.
        /// </summary>
        public DataSetManager()
        {
            ListTitle = DataSetManager.List.ListTitle;
        }

        /// <summary>
        /// Initializes the <see cref="DataSetManager"/> for use with elevated credentials and a specific list title.
        /// </summary>
        /// <param name="useAdminCredentials">If set to <c>true</c> elevated credentials are applied.</param>
        /// <param name="listTitle">The title of the list managed by the <see cref="DataSetManager"/> instance.</param>
        public DataSetManager(bool useAdminCredentials, string listTitle)
            : base(useAdminCredentials, listTitle)
        {
        }

        /// <summary>
        /// Initializes the <see cref="DataSetManager"/> for use with elevated credentials and the default list title <see cref="DataSetManager.List.ListTitle"/>.
        /// </summary>
        /// <param name="useAdminCredentials">If set to <c>true</c> elevated credentials are applied.</param>
        public DataSetManager(bool useAdminCredentials)
            : base(useAdminCredentials)
        {
            ListTitle = DataSetManager.List.ListTitle;
        }

        /// <summary>
        /// Creates the list in the specified web, while using the new field Title type.
        /// </summary>
        /// <remarks>
        /// If the list with the same name or GUID already exist in the current web, the existing list will be returned instead of creating new one.
        /// </remarks>
        /// <param name="web">The SPWeb to which a new list is to be added.</param>
        /// <returns>The newly added list.</returns>
        public override SPList CreateList(SPWeb web)
        {
            return ListHelper.CreateList(
                web,
                ListTitle,
                DataSetManager.List.ListDescription,
                SPListTemplateType.GenericList,
                list =>
                {
                    list.Hidden = true;

                    ListHelper.CheckColumnDefinition(list, List.ConfigurationId, SPFieldType.Integer, true);

                    if (list.Fields.ContainsField(List.Attributes))
                    {
                        // this property is used to speed up operation with data
                        // it's reasonable only if we change field
                        var opts = new Dictionary<string, string> { { "RichText", "false" } };
                        ListHelper.CheckColumnDefinition(
                            list,
                            List.Attributes,
                            SPFieldType.Note, opts, false);
                    }


                    ListHelper.CheckColumnDefinition(list, List.DataSetConfiguration, SPFieldType.Note, false);
                });
        }

        /// <summary>
        /// Returns a lists of columns used in a Chart that have been configured.
        /// </summary>
        /// <param name="configurationId">The identifier of the Chart Configuration on which the query is based.</param>
        /// <returns></returns>
        public IList<DataSet> GetDateSets(int configurationId)
        {
            SPQuery q = new SPQuery();
            q.Query = CAML.Where(CAML.Eq(CAML.FieldRef(List.ConfigurationId), CAML.Value(configurationId)));

            var consolidatedValue =
                GetItems(q, i => i[List.DataSetConfiguration]);

            if (consolidatedValue.Count == 1 && consolidatedValue[0] != null && !string.IsNullOrEmpty(consolidatedValue[0].ToString()))
                return JsonConvert.DeserializeObject<IList<DataSet>>(consolidatedValue[0].ToString());

            return GetItems(q, i => new DataSet
            {
                ColumnName = (string)i[List.ColumnName],
                ColumnNameX = (string)i[List.ColumnNameX],
                ColumnNameZ = (string)i[List.ColumnNameZ],
                Attributes = (string)i[List.Attributes],
            });
        }

        /// <summary>
        /// Saves the columns used in a Chart.
        /// </summary>
        /// <param name="configurationId">The identifier of the Chart Configuration on which the query is based.</param>
        /// <param name="dataSets">An array containing the configured data sets.</param>
        public void SaveDataSets(int configurationId, IList<DataSet> dataSets)
        {


            // Clear all previous data sets
            DeleteItems(configurationId);

            var dataSet = new List<string> { JsonConvert.SerializeObject(dataSets) };
            ModifyItem<string> m = delegate(SPListItem item, string dataSetConsolidated)
            {
                item[SPBuiltInFieldId.Title] = Guid.NewGuid().ToString();
                item[List.ConfigurationId] = configurationId;
                item[List.DataSetConfiguration] = dataSetConsolidated;

            };

            SaveItems(dataSet, m);
        }

        /// <summary>
        /// Deletes the configuration used to create the specified chart from the WeltetiaCharts_DataSet list.
        /// </summary>
        /// <param name="configurationId">The identifier of the chart configuration whose will be deleted in the WeltetiaCharts_DataSet list.</param>
        public void DeleteItems(int configurationId)
        {
            this.DeleteItems(DataSetManager.List.ConfigurationId, configurationId);
        }
    }
}
