using Weltetia.Charts.DAL.Operations;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltetia.Charts.DAL.Managers
{
    /// <summary>
    /// Represents a manager that conducts operations on the data set in the WeltetiaCharts_FilterOperation list
    /// </summary>
    public class FilterOperationManager : DataManager
    {
        /// <summary>
        /// A constant that holds the list attributes.
        /// </summary>
        public static class List
        {
            /// <summary>
            /// The title that is used for the list.
            /// </summary>
            public const string ListTitle = "WeltetiaCharts_FilterOperation";

            /// <summary>
            /// The title that was used in a CA. (Only for display purpose - sorting order.)
            /// </summary>
            public const string ListObsoleteTitle = "Filter Operation";

            /// <summary>
            /// The description that is used for the list.
            /// </summary>
            public const string ListDescription = "Filter Operation";
            /// <summary>
            /// The "Type" field internal name.
            /// </summary>
            public const string Type = "Type";
            /// <summary>
            /// The "ColumnName" field internal name.
            /// </summary>
            public const string ColumnName = "ColumnName";
            /// <summary>
            /// The "ParameterName" field internal name.
            /// </summary>
            public const string ParameterName = "ParameterName";
            /// <summary>
            /// The "ParameterType" field internal name.
            /// </summary>
            public const string ParameterType = "ParameterType";
            /// <summary>
            /// The "ParameterValue" field internal name.
            /// </summary>
            public const string ParameterValue = "ParameterValue";
            /// <summary>
            /// The "ParameterValue1" field internal name.
            /// </summary>
            public const string ParameterValue1 = "ParameterValue1";
            /// <summary>
            /// The "ParameterValue2" field internal name.
            /// </summary>
            public const string ParameterValue2 = "ParameterValue2";
            /// <summary>
            /// The "ConfigurationId" field internal name.
            /// </summary>
            public const string ConfigurationId = "ConfigurationId";
            /// <summary>
            /// The "LogicalType" field internal name.
            /// </summary>
            public const string LogicalType = "LogicalType";
            /// <summary>
            /// The "AddEmptyRecords" field internal name.
            /// </summary>
            public const string AddEmptyRecords = "AddEmptyRecords";

            /// <summary>
            /// The "IsDynamicFilter" field internal name.
            /// </summary>
            public const string IsDynamicFilter = "IsDynamicFilter";
        }

        /// <summary>
        /// Returns the description that is used for the list.
        /// </summary>
        /// <see cref="DataManager.ListDescription"/>
        public override string ListDescription
        {
            get { return FilterOperationManager.List.ListDescription; }
        }

        /// <summary>
        /// Initializes the <see cref="FilterOperationManager"/> for use with elevated credentials and the default list title <see cref="FilterOperationManager.List.ListTitle"/>.
        /// </summary>
        /// <param name="useAdminCredentials">If set to <c>true</c> elevated credentials are applied.</param>
        public FilterOperationManager(bool useAdminCredentials)
            : base(useAdminCredentials)
        {
            ListTitle = FilterOperationManager.List.ListTitle;
        }
        /// <summary>
        /// Initializes the <see cref="FilterOperationManager"/> for use with elevated credentials and a specific list title.
        /// </summary>
        /// <param name="useAdminCredentials">If set to <c>true</c> elevated credentials are applied.</param>
        /// <param name="listTitle">The title of the list managed by the <see cref="FilterOperationManager"/> instance.</param>
        public FilterOperationManager(bool useAdminCredentials,string listTitle)
            : base(useAdminCredentials,listTitle)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="FilterOperationManager"/> class.
        /// </summary>
        public FilterOperationManager()
        {
            ListTitle = FilterOperationManager.List.ListTitle;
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
                FilterOperationManager.List.ListDescription,
                SPListTemplateType.GenericList, 
                list =>
                {
                    list.Hidden = true;
                    if(list.Fields.ContainsField(List.ParameterValue))
                    {
                        var pField = list.Fields.GetField(List.ParameterValue);
                        pField.Title = List.ParameterValue1;
                        pField.Update();
                    }
                    ListHelper.CheckColumnDefinition(list, List.ConfigurationId, SPFieldType.Integer, true);
                    ListHelper.CheckColumnDefinition(list, List.ColumnName, SPFieldType.Text, false);
                    ListHelper.CheckColumnDefinition(list, List.Type, SPFieldType.Integer, false, 0);
                    ListHelper.CheckColumnDefinition(list, List.ParameterName, SPFieldType.Text, false);
                    ListHelper.CheckColumnDefinition(list, List.ParameterType, SPFieldType.Text, false);
                    ListHelper.CheckColumnDefinition(list, List.ParameterValue1, SPFieldType.Text, false);
                    ListHelper.CheckColumnDefinition(list, List.ParameterValue2, SPFieldType.Text, false);
                    ListHelper.CheckColumnDefinition(list, List.LogicalType, SPFieldType.Text, false);
                    ListHelper.CheckColumnDefinition(list, List.AddEmptyRecords, SPFieldType.Boolean, false);
                    ListHelper.CheckColumnDefinition(list, List.IsDynamicFilter, SPFieldType.Text, false);
                });
        }

        /// <summary>
        /// Returns a configured operation on data in a chart.
        /// </summary>
        /// <param name="configurationId">The identifier of the Chart Configuration on which the query is based.</param>
        public IList<Operation> GetItems(int configurationId)
        {
            SPQuery q = new SPQuery();
            q.Query = CAML.Where(CAML.And(
                CAML.Eq(CAML.FieldRef(FilterOperationManager.List.ConfigurationId),
                    CAML.Value(configurationId)),
                    CAML.IsNull(CAML.FieldRef(FilterOperationManager.List.IsDynamicFilter))
                ));

            return GetItems(q, i => new Operation((OperationType)i[FilterOperationManager.List.Type],
                                    (string)i[FilterOperationManager.List.ColumnName],
                                    new Parameter((string)GetSafeItemValue(i, List.ParameterValue1, typeof(string) ) ?? (string)GetSafeItemValue( i, FilterOperationManager.List.ParameterValue, typeof(string)), (string)GetSafeItemValue(i, List.ParameterValue2, typeof(string)), (string)i[FilterOperationManager.List.ParameterType])
                                { Name = (string)i[List.ParameterName] }, 
                                (string)GetSafeItemValue(i, FilterOperationManager.List.LogicalType, typeof(string)) ?? "0",
                                (bool)GetSafeItemValue(i, FilterOperationManager.List.AddEmptyRecords, typeof(bool)),
                                (string)GetSafeItemValue(i, FilterOperationManager.List.IsDynamicFilter, typeof(string))
                                ));
        }
        public IList<Operation> GetItems(int configurationId,string IsDynamicFilter, out IList<Operation> DynamicFilterOperations)
        {
            SPQuery q = new SPQuery();
            if (IsDynamicFilter.Equals(Math.PI.ToString().Substring(0, 6)))
            {
                //Editing View
                q.Query = CAML.Where(CAML.Eq(CAML.FieldRef(FilterOperationManager.List.ConfigurationId), CAML.Value(configurationId)));
            }
            else
            {
                //Editing Screen
                q.Query = CAML.Where(CAML.And(
               CAML.Eq(CAML.FieldRef(FilterOperationManager.List.ConfigurationId),
                   CAML.Value(configurationId)),
                    CAML.Or(CAML.IsNull(CAML.FieldRef(FilterOperationManager.List.IsDynamicFilter)), CAML.Eq(CAML.FieldRef(FilterOperationManager.List.IsDynamicFilter), CAML.Value(IsDynamicFilter)))
               ));
            }


            IList<Operation> filterOperations =  GetItems(q, i => new Operation((OperationType)i[FilterOperationManager.List.Type],
                                    (string)i[FilterOperationManager.List.ColumnName],
                                    new Parameter((string)GetSafeItemValue(i, List.ParameterValue1, typeof(string)) ?? (string)GetSafeItemValue(i, FilterOperationManager.List.ParameterValue, typeof(string)), (string)GetSafeItemValue(i, List.ParameterValue2, typeof(string)), (string)i[FilterOperationManager.List.ParameterType])
                                {
                                    Name = (string)i[List.ParameterName]
                                },
                                (string)GetSafeItemValue(i, FilterOperationManager.List.LogicalType, typeof(string)) ?? "0",
                                (bool)GetSafeItemValue(i, FilterOperationManager.List.AddEmptyRecords, typeof(bool)),
                                (string)GetSafeItemValue(i, FilterOperationManager.List.IsDynamicFilter, typeof(string))
                                ));

            DynamicFilterOperations = filterOperations.Where(i => !string.IsNullOrEmpty(i.IsDynamicFilter)).ToList();

            return filterOperations;
        }
        /// <summary>
        /// Saves the operation configured on data for a chart.
        /// </summary>
        /// <param name="configurationId">The identifier of the Chart Configuration on which the query is based.</param>
        /// <param name="operations">An array containing the configured operations to be done on data.</param>
        /// <param name="IsDynamicFilter">The Dynamic Filter identifier; when empty, all operations of the configuration are replaced.</param>
        public void SaveItems(int configurationId, IList<Operation> operations, string IsDynamicFilter)
        {
            if(string.IsNullOrEmpty(IsDynamicFilter))
            {
                // Clear all previous operations
                this.DeleteItems(configurationId);
            }
            else
            {
                // Clear all previous operations of type Dynamic Filter
                DeleteFilterItems(configurationId, IsDynamicFilter);
            }

            ModifyItem<Operation> m = delegate(SPListItem item, Operation operation)
            {
                item[SPBuiltInFieldId.Title] = Guid.NewGuid().ToString();
                item[List.ColumnName] = operation.ColumnName ?? string.Empty;
                item[FilterOperationManager.List.ConfigurationId] = configurationId;
                item[List.Type] = (int)operation.Type;
                item[List.ParameterName] = operation.Parameter.Name ?? string.Empty;
                item[List.ParameterType] = operation.Parameter.ValueType ?? string.Empty;
                item[List.ParameterValue1] = operation.Parameter.Value1 ?? string.Empty; ;
                item[List.ParameterValue2] = operation.Parameter.Value2 ?? string.Empty;
                item[List.LogicalType] = operation.LogicalType;
                item[List.AddEmptyRecords] = operation.AddEmptyRecords;
                item[List.IsDynamicFilter] = IsDynamicFilter;
            };

            this.SaveItems(operations, m);
        }
        public void SaveExportItems(int configurationId, IList<Operation> operations, string IsDynamicFilter)
        {
            if (string.IsNullOrEmpty(IsDynamicFilter))
            {
                // Clear all previous operations
                this.DeleteItems(configurationId);
            }
            else
            {
                // Clear all previous operations of type Dynamic Filter
                DeleteFilterItems(configurationId, IsDynamicFilter);
            }

            ModifyItem<Operation> m = delegate(SPListItem item, Operation operation)
            {
                item[SPBuiltInFieldId.Title] = Guid.NewGuid().ToString();
                item[List.ColumnName] = operation.ColumnName ?? string.Empty;
                item[FilterOperationManager.List.ConfigurationId] = configurationId;
                item[List.Type] = (int)operation.Type;
                item[List.ParameterName] = operation.Parameter.Name ?? string.Empty;
                item[List.ParameterType] = operation.Parameter.ValueType ?? string.Empty;
                item[List.ParameterValue1] = operation.Parameter.Value1 ?? string.Empty; ;
                item[List.ParameterValue2] = operation.Parameter.Value2 ?? string.Empty;
                item[List.LogicalType] = operation.LogicalType;
                item[List.AddEmptyRecords] = operation.AddEmptyRecords;
                item[List.IsDynamicFilter] = operation.IsDynamicFilter;
            };

            this.SaveItems(operations, m);
        }
        /// <summary>
        /// Deletes the configured operation used to create the specified chart from the WeltetiaCharts_FilterOperation list.
        /// </summary>
        /// <param name="configurationId">The identifier of the chart configuration whose will be deleted in the WeltetiaCharts_FilterOperation list.</param>
        public void DeleteItems(int configurationId)
        {
            this.DeleteItems(FilterOperationManager.List.ConfigurationId, configurationId);
        }

        /// <summary>
        /// Deletes the configured Dynamic Filter used to create the specified chart from the WeltetiaCharts_FilterOperation list.
        /// </summary>
        /// <param name="configurationId">The identifier of the chart configuration whose will be deleted in the WeltetiaCharts_FilterOperation list.</param>
        /// <param name="IsDynamicFilter">The Dynamic Filter identifier whose operations are deleted.</param>
        public void DeleteFilterItems(int configurationId, string IsDynamicFilter)
        {
            this.DeleteFilterItems(FilterOperationManager.List.ConfigurationId, configurationId, FilterOperationManager.List.IsDynamicFilter, IsDynamicFilter);
        }
    }
}
