/*
 * Reads the instances of a Business Data Connectivity entity from the farm's BdcService metadata
 * catalog and copies them into one DataTable, without the BdcIdentity column. GetEnumerator finds
 * the configured external system and entity and runs the entity's default finder; RetrieveData and
 * GetAllColumns both read from that enumerator. GetAllColumns keeps its column list in GetColumns,
 * which the constructor sets to null. Connect stores the external system list in ExternalSystem,
 * which GetBdcExternalSystem returns with the connect result.
 */
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Configuration;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Weltetia.Data.Sources
{
	public class BdcDataSource : DataTableBasedDataSource
	{
		/// <summary>
		/// Cached column list: when it is not null, GetAllColumns returns it and does not query the
		/// service.
		/// </summary>
		public IEnumerable<DataColumn> GetColumns { get; set; }
		protected IList<KeyValuePair<string, string>> ExternalSystem { get; set; }

		#region Constructor
		public BdcDataSource(DataSourceConfiguration configuration)
			: base(configuration)
		{
			GetColumns = null;
		}
		#endregion

		#region Protected Methods
		protected override DataTable RetrieveData()
		{
			DataTable outputDataTable = new DataTable("BDC Data");

			IEntityInstanceEnumerator instances = null;

			instances = GetEnumerator();
			int count = 0;
			// Each instance's EntityAsDataTable is read as one row, and the first instance's
			// columns set the output schema; with no instances the table has no columns and no
			// rows.
			while (instances.MoveNext() == true)
			{
				DataTable innerData = instances.Current.EntityAsDataTable;
				if (count == 0)
				{
					foreach (DataColumn c in innerData.Columns)
					{
						outputDataTable.Columns.Add(c.ColumnName, c.DataType);
					}
				}
				count++;
				Utils.ParseRow(innerData.Rows[0].ItemArray);
				outputDataTable.Rows.Add(innerData.Rows[0].ItemArray);
			}
			instances.Close();
			// BdcIdentity is dropped only if it exists and CanRemove allows it, for example when
			// no constraint uses it.
			if (outputDataTable.Columns.Contains("BdcIdentity"))
			{
				if (outputDataTable.Columns.CanRemove(outputDataTable.Columns["BdcIdentity"]))
				{
					outputDataTable.Columns.Remove("BdcIdentity");
				}
			}
			return outputDataTable;
		}
		private IEntityInstanceEnumerator GetEnumerator() {
			DatabaseBackedMetadataCatalog metadataCatalog = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
			// Only the first instance of the named external system is used; First throws if the
			// system has no instances.
			ILobSystemInstance lobSystemInstance = metadataCatalog.GetLobSystem(Configuration.BdcConfiguration.ExternalSystem).GetLobSystemInstances().First().Value;
			string namespaceEntity = "";
			string nameEntity = "";
			// The entity setting is either "namespace\nname", as GetEntities builds it, or
			// "namespace:name" split at the last colon, so "Ns:Sub:Customer" gives namespace
			// "Ns:Sub" and name "Customer"; with no colon LastIndexOf returns -1 and Substring
			// throws.
			string[] namesEntity = Configuration.BdcConfiguration.Entity.Split(new[] {'\n'});
			if (namesEntity.Length == 2)
			{
				namespaceEntity = namesEntity[0];
				nameEntity = namesEntity[1];
			}
			else
			{
				int pos = Configuration.BdcConfiguration.Entity.LastIndexOf(':');
				namespaceEntity = Configuration.BdcConfiguration.Entity.Substring(0, pos);
				nameEntity = Configuration.BdcConfiguration.Entity.Substring(pos + 1);
			}
			IEntity entity = metadataCatalog.GetEntity(namespaceEntity, nameEntity);
			IFilterCollection filters = entity.GetDefaultFinderFilters();
			IEntityInstanceEnumerator instances = entity.FindFiltered(filters, lobSystemInstance);
			return instances;
		}
		#endregion
		#region Abstract Method Implementations
		public override IEnumerable<DataColumn> GetAllColumns()
		{
			if (GetColumns != null)
			{
				return (from DataColumn c in GetColumns select c);
			}
			DataTable columns = new DataTable("BDC Data");

			IEntityInstanceEnumerator instances = GetEnumerator();
			// Only the first instance is read to get the schema; if there is none, a localized
			// WeltetiaDataSourceException is thrown, and finally closes the enumerator in both
			// cases.
			try
			{
			if (instances.MoveNext())
			{
				DataTable dtColumns = instances.Current.EntityAsDataTable;

				foreach (DataColumn c in dtColumns.Columns)
				{
					columns.Columns.Add(c.ColumnName, c.DataType);
				}
			}
			else
			{
				throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_RemoteServer"));
			}
			}
			finally
			{
				instances.Close();
			}

			if (columns.Columns.Contains("BdcIdentity"))
			{
				if (columns.Columns.CanRemove(columns.Columns["BdcIdentity"]))
				{
					columns.Columns.Remove("BdcIdentity");
				}
			}
			// The query is lazy over the local table's columns, and the cache keeps that table
			// alive.
			GetColumns = from DataColumn c in columns.Columns select c;
			return GetColumns;
		}
		public IList<KeyValuePair<string, string>> GetExternalSystems()
		{
			var metadata = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);
			var lobSystems = metadata.GetLobSystems("*");
			var instanceDict = new Dictionary<string, string>();
			foreach (var instance in lobSystems)
			{
				// A system is skipped if its name is already kept, or if it starts with
				// "SharePointDesigner-" plus a kept name, ignoring case. Otherwise a kept entry
				// named "SharePointDesigner-" plus this name is removed first. So if
				// "SharePointDesigner-Sales" comes before "Sales", only "Sales" is kept.
				if (!instanceDict.Any(x => (x.Value.Equals(instance.Value.Name) || instance.Value.Name.StartsWith("SharePointDesigner-" + x.Value, StringComparison.OrdinalIgnoreCase))))
				{
					var temp = instanceDict.FirstOrDefault(x => x.Value.StartsWith("SharePointDesigner-" + instance.Value.Name, StringComparison.OrdinalIgnoreCase));
					if (temp.Key != null)
						instanceDict.Remove(temp.Key);
					instanceDict.Add(instance.Key, instance.Value.Name);
				}
			}
			// The catalog keys are dropped: each pair uses the system name as both key and value.
			var instanceList = instanceDict.Keys.Select(key => new KeyValuePair<string, string>(instanceDict[key], instanceDict[key])).ToList();

			return instanceList;
		}
		public GetBdcExternalSystemResponse GetBdcExternalSystem(string url)
		{
			// Arguments are evaluated left to right, so Connect fills ExternalSystem before it is
			// read; the url is not used by Connect.
			return new GetBdcExternalSystemResponse(Connect(url), ExternalSystem);
		}
		public override DataSourceConnectResponse Connect(params Object[] values)
		{
			// The arguments are ignored; the connection counts as successful when at least one
			// external system is found.
			ExternalSystem = GetExternalSystems();
			if (ExternalSystem != null)
			{
				if (ExternalSystem.Count > 0)
				{
					return new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Charts_ConnectionSucceded"));
				}
				return new DataSourceConnectResponse(false, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Response_BDC_NoExternalSystem"));
			}
			return new DataSourceConnectResponse(false, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Charts_ConnectionFail"));
		}

		public IList<KeyValuePair<string, string>> GetEntities(string externalSystem)
		{
			IList<KeyValuePair<string, string>> bdcEntities = new List<KeyValuePair<string, string>>();

			DatabaseBackedMetadataCatalog metadataCatalog = SPFarm.Local.Services.GetValue<BdcService>().GetDatabaseBackedMetadataCatalog(SPServiceContext.Current);

			ILobSystem lobSystem = metadataCatalog.GetLobSystem(externalSystem);

			foreach (IEntity entity in lobSystem.GetEntities())
			{
				// The value "namespace\nname" matches the two-part split in GetEnumerator.
				bdcEntities.Add(new KeyValuePair<string, string>(entity.Name, string.Format("{0}\n{1}", entity.Namespace, entity.Name)));
			}
			return bdcEntities;
		}
		#endregion
	}
}
