/*
 * Contract that every chart data source implements. It lets callers connect with loosely typed
 * values and browse the source's entities, views, folders, instances and named ranges. It
 * describes the source's columns and returns DataTables for preview or charting, shaped by a
 * ChartConfiguration and any consumed connections.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Data;

using System.Data.Sql;
using System.Data.SqlClient;

using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.DAL.SourceObjects;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.Business.Helpers;

namespace Weltetia.Charts.Business.Providers.Base
{
    public interface IDataProvider
    {
        ProviderConfiguration Configuration { get; }
        string GetFormattedColumnName(string columnName);
        IList<DataColumnDefinition> GetColumns();
        IList<DataColumnDefinition> GetColumnsToView(ChartConfiguration ChartConfiguration, bool IsDynamicFilter);
        IList<DataColumnDefinition> GetFilterColumnsToView(ChartConfiguration ChartConfiguration);
        System.Data.DataTable GetData(ChartConfiguration ChartConfiguration, IList<ConnectionInformation> consumedConnection, string DrillDownLevel);
        List<String> GetSuggestions(string fieldName, ChartConfiguration chartConfig);
        /// <summary>
        /// getDataRecursive is a string, not a bool, so which values it accepts is left to each
        /// implementation.
        /// </summary>
        System.Data.DataTable GetDataFromFolder(string folderUrl, string getDataRecursive);
        /// <summary>
        /// The four flags choose which parts of the configuration are applied to the preview:
        /// filtering, grouping, selected fields and the top limit.
        /// </summary>
        System.Data.DataTable GetPreviewData(bool includeFiltering, bool includeGrouping, bool includeSelectedFields, bool includeTop, ChartConfiguration ChartConfiguration);
        /// <summary>
        /// The arguments are an untyped params array, so each implementation sets their number,
        /// order and types, and nothing checks them at compile time.
        /// </summary>
        InfoResponse Connect(params object[] values);
        IList<Entity> GetEntities();
        IList<EntityView> GetViews();
        void SetView(string viewId);
        string GetViewQuery(string viewID, string listID);
        IList<Entity> GetSQLViews();
        WebFolder GetWebFolder();
        IList<Instance> GetInstances();
        IList<Instance> GetNamedRanged();
        IList<Instance> GetProviderWebParts(string url);
        string GetDefaultExcelRange(string workSheetName);
        void RegisterParameter(Weltetia.Charts.DAL.Operations.Parameter parameter);
    }
}
