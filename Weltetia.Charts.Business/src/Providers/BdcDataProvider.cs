/*
 * Reads external data for charts through the SharePoint Business Data Connectivity service. Each
 * call resolves the farm's database-backed metadata catalog for the current service context.
 * Configuration.Connection names the LOB system and Configuration.Entity names the entity, in the
 * namespace-newline-name form that GetEntities produces. GetEnumerator runs the entity's default
 * finder against the system's first instance, and both GetColumns and RetrieveData walk that
 * enumerator, copying column names and types from each entity table and dropping BdcIdentity.
 * GetColumns stores its result in GetAllColumns, and later calls return that list for as long as
 * it is not null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weltetia.Charts.Business.ProviderResponse;
using Microsoft.BusinessData.Runtime;
using System.Data;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Providers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Common.Utils;
using Weltetia.Charts.Logs;

namespace Weltetia.Charts.Business.Providers
{
    /// <summary>
    /// Business Data Connectivity data provider
    /// </summary>
    public class BdcDataProvider : DataTableBasedDataProvider
    {
        /// <summary>
        /// The cached columns of the data source
        /// </summary>
        private IList<DataColumnDefinition> _GetAllColumns;

        /// <summary>
        /// Starts with no cached columns, so the first GetColumns call reads the schema from the
        /// data source.
        /// </summary>
        public BdcDataProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
            _GetAllColumns = null;
        }

        /// <summary>
        /// Gets or sets the cached columns of the data source
        /// </summary>
        /// <value>The columns.</value>
        public IList<DataColumnDefinition> GetAllColumns
        {
            get { return _GetAllColumns; }
            // Assigning null makes the next GetColumns call read the schema from the data source
            // again.
            set { _GetAllColumns = value; }
        }

        /// <summary>
        /// Gets the columns for the datasource
        /// </summary>
        /// <returns>List of available columns</returns>
        public override IList<DataColumnDefinition> GetColumns()
        {
            if (GetAllColumns != null)
            {
                return GetAllColumns;
            }
            else
            {
                // Only the schema is needed, so only the first entity instance is read, and its
                // EntityAsDataTable supplies the column names and types.
                DataTable dt = new DataTable("BDC Data");
                //Gets all the columns by taking an entity object

                IEntityInstanceEnumerator enumerator = GetEnumerator();
                try
                {
                if (enumerator.MoveNext())
                {
                    foreach (DataColumn each in enumerator.Current.EntityAsDataTable.Columns)
                    {
                        dt.Columns.Add(each.ColumnName, each.DataType);
                    }
                }
                else
                {
                    // With no instances there is nothing to take the schema from, so an empty
                    // result is treated as a failure rather than as an empty column list.
                    throw new Exception(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_RemoteServer"));
                }
                }
                finally
                {
                    // Closing in finally releases the enumerator whether the first read succeeds
                    // or throws.
                    enumerator.Close();
                }

                // BdcIdentity is kept out of the returned list, and CanRemove skips removal when a
                // constraint or expression still depends on the column.
                if (dt.Columns.Contains("BdcIdentity") && dt.Columns.CanRemove(dt.Columns["BdcIdentity"]))
                    dt.Columns.Remove("BdcIdentity");

                GetAllColumns = ConvertDataColumnToDataColumnDefenition(dt.Columns);

                return GetAllColumns;
            }
        }

        /// <summary>
        /// used to connect to an instance.
        /// </summary>
        public override InfoResponse Connect(params object[] values)
        {
            // Success here means only that the catalog lists at least one LOB system; no
            // particular system is queried.
            IList<Instance> instances = GetInstances();
            if (instances != null)
            {
                if (instances.Count > 0)
                    return new InfoResponse(true, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_ConnectionSucceded"));
                else
                    return new InfoResponse(false, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Response_BDC_NoExternalSystem"));
            }
            else
                return new InfoResponse(false, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_ConnectionFail"));
        }

        /// <summary>
        /// Gets all the available entity instances based on the instance provided.
        /// </summary>
        public override IList<Entity> GetEntities()
        {
            List<Entity> entityList = new List<Entity>();

            DatabaseBackedMetadataCatalog metaDataCatalog = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
            // Configuration.Connection is used as the LOB system name.
            foreach (IEntity mdEntity in metaDataCatalog.GetLobSystem(Configuration.Connection).GetEntities())
            {
                // The second argument joins namespace and name with a newline, which is the form
                // GetEnumerator splits to find the entity again.
                entityList.Add(new Entity(mdEntity.Name, String.Format("{0}\n{1}", mdEntity.Namespace, mdEntity.Name)));
            }

            return entityList;
        }

        /// <summary>
        /// Views are not supported; always returns null
        /// </summary>
        public override IList<EntityView> GetViews()
        {
            return null;
        }

        /// <summary>
        /// Ignores the id, because the query built in GetEnumerator depends only on Connection and
        /// Entity.
        /// </summary>
        public override void SetView(string viewId)
        {
            return;
        }

        /// <summary>
        /// Gets all available instances
        /// </summary>
        public override IList<Instance> GetInstances()
        {
            // The "*" pattern fetches every LOB system in the catalog.
            INamedLobSystemDictionary dictionary = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current).GetLobSystems("*");

            Dictionary<string, string> instanceDict = new Dictionary<string, string>();

            foreach (var instance in (IEnumerable<KeyValuePair<string, ILobSystem>>)dictionary)
            {
                // A system is skipped when its name is already kept, which is a case-sensitive
                // match, or when it is the "SharePointDesigner-" variant of a kept name, which is
                // matched case-insensitively. So if "Sales" is kept, a later
                // "SharePointDesigner-Sales" is dropped.
                if (!instanceDict.Any(x => x.Value.Equals(instance.Value.Name) || instance.Value.Name.StartsWith("SharePointDesigner-" + x.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    // The reverse order is handled here. If "SharePointDesigner-Sales" was kept
                    // first and "Sales" arrives, that earlier entry is removed and "Sales"
                    // replaces it. Only the first such match is removed.
                    var predictedKey = instanceDict.FirstOrDefault(x => x.Value.StartsWith("SharePointDesigner-" + instance.Value.Name, StringComparison.OrdinalIgnoreCase));

                    if (predictedKey.Key != null)
                    {
                        instanceDict.Remove(predictedKey.Key);
                    }

                    instanceDict.Add(instance.Key, instance.Value.Name);
                }
            }

            // Each kept system name is used as both arguments of its Instance, and the dictionary
            // keys only drive the enumeration.
            return instanceDict.Keys.Select(key => new Instance(instanceDict[key], instanceDict[key])).ToList();
        }

        /// <summary>
        /// Retrieves the data from the provider.
        /// </summary>
        /// <returns>DataTable with the data</returns>
        protected override DataTable RetrieveData()
        {
            DataTable dataTable = new DataTable("BDC Data");

            // get an instance of the enumerator
            IEntityInstanceEnumerator crmAccountEnumerator = null;
            crmAccountEnumerator = GetEnumerator();

            // Columns come only from the first instance, so later instances must share that
            // schema, and with no instances the returned table has neither columns nor rows.
            int iteration = 0;

            while (crmAccountEnumerator.MoveNext())
            {
                // Each entity instance comes as its own DataTable whose first row holds the
                // record.
                DataTable schemaTable = crmAccountEnumerator.Current.EntityAsDataTable;

                // only do this on the first row
                if (iteration == 0)
                {
                    // get the column names
                    foreach (DataColumn dc in schemaTable.Columns)
                    {
                        dataTable.Columns.Add(dc.ColumnName, dc.DataType);
                    }
                }

                iteration++;

                Utils.ParseRow(schemaTable.Rows[0].ItemArray);

                //Add row
                dataTable.Rows.Add(schemaTable.Rows[0].ItemArray);
            }
            //close enumerator
            crmAccountEnumerator.Close();

            // The removal happens after all rows are added, so while copying, each ItemArray still
            // lines up with the full column set.
            if (dataTable.Columns.Contains("BdcIdentity") && dataTable.Columns.CanRemove(dataTable.Columns["BdcIdentity"]))
                dataTable.Columns.Remove("BdcIdentity");

            return dataTable;
        }

        /// <summary>
        /// Gets the BDC data.
        /// </summary>
        /// <returns></returns>
        private IEntityInstanceEnumerator GetEnumerator()
        {
            DatabaseBackedMetadataCatalog metaDataCatalog = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);

            // The first registered instance of the LOB system is used.
            ILobSystemInstance instance = ((Microsoft.BusinessData.Infrastructure.Collections.IReadOnlyCollection<KeyValuePair<string, ILobSystemInstance>>)metaDataCatalog.GetLobSystem(Configuration.Connection).GetLobSystemInstances())[0].Value;

            string ns = "";
            string entityName = "";

            string[] values = Configuration.Entity.Split('\n');

            // This is the namespace-newline-name form from GetEntities. Any other value is split
            // at its last colon, so "A:B:Order" gives namespace "A:B" and entity "Order".
            if (values.Length == 2)
            {
                ns = values[0];
                entityName = values[1];
            }
            else
            {
                int lastSplit = Configuration.Entity.LastIndexOf(':');

                ns = Configuration.Entity.Substring(0, lastSplit);
                entityName = Configuration.Entity.Substring(lastSplit + 1);
            }

            IEntity mdEntity = metaDataCatalog.GetEntity(ns, entityName);
            // The default finder's filters are passed with their default values, so the enumerator
            // returns what that finder yields without any user-supplied filter values.
            IFilterCollection filters = mdEntity.GetDefaultFinderFilters();

            return mdEntity.FindFiltered(filters, instance);
        }
    }
}
