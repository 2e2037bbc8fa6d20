/*
 * Reads rows and column metadata from a web part on a SharePoint page, which the configuration
 * identifies by its page URL and web part ID. RetrieveData and GetColumns follow the same path:
 * they reopen the current site and web, find the web part through the shared-scope limited
 * manager, and branch on the runtime type's short name. XSLT list views and list views are queried
 * as SharePoint lists, Business Data list web parts are enumerated as BDC entities, and any other
 * type is read from TableConsumerHelper by the data source unique key. List retrieval relies on
 * the lazily cached Columns set to rename, retype, split and prune its result. Connect and
 * GetConnectableWebParts fill ConnectableWebParts with the ID and title pairs of web parts on a
 * page that can supply data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Weltetia.Common;
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Components.SPListHelpers;
using Weltetia.Data.Sources.Configuration;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Portal.WebControls;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Weltetia.Data.Sources
{
	public class ConnectableWebPartSource : DataTableBasedDataSource
	{
		/// <summary>
		/// Lazy cache behind Columns, where null means not yet computed; it holds the
		/// non-normalized column set.
		/// </summary>
		private IEnumerable<DataColumn> _columns;
		protected IEnumerable<DataColumn> Columns
		{
			get
			{
				// GetColumns(false) keeps the internal name for a renamed Title field, and it
				// opens its own site, web and web part manager on each call.
				if (_columns == null)
				{
					// generate all columns
					_columns = GetColumns(false);
				}

				return _columns;
			}

			set { _columns = value; }
		}

		/// <summary>
		/// Pairs of web part ID and display title, set by Connect only when it is given values; it
		/// stays null until then.
		/// </summary>
		protected IList<KeyValuePair<string, string>> ConnectableWebParts { get; set; }
		/// <summary>
		/// Matched against Type.Name, the short class name without namespace, in both Connect and
		/// the type dispatch.
		/// </summary>
		private List<string> SupportedWebPartTypes = new List<string>
			                                             {
				                                             "XsltListViewWebPart",
				                                             "ListViewWebPart",
				                                             "BusinessDataListWebPart"
			                                             };

		public ConnectableWebPartSource(DataSourceConfiguration configuration)
			: base(configuration)
		{
			// Clearing the cache makes the first read of Columns regenerate it from the configured
			// web part.
			Columns = null;
		}

		protected override DataTable RetrieveData()
		{
			var settings = Configuration.ConnectableWebPartConfiguration;
			DataTable originalData = null;
			// Fresh SPSite and SPWeb objects are built from the IDs of the current context and are
			// disposed by the using blocks.
			using (var site = new SPSite(SPContext.Current.Site.ID))
			{
				using (var web = site.OpenWeb(SPContext.Current.Web.ID))
				{
					using (var manager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(settings.WebPartURL), PersonalizationScope.Shared))
					{
						try
						{
							// Lookup by the configured ID; an ID not on the page gives null, which
							// is reported with a localized data-source exception.
							WebPart webPart = manager.WebParts[settings.WebPartID];
							// No WebPart info - raise exception
							if (webPart == null)
							{
								throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Charts_NoWebpartInfoResponse"));
							}
							// Dispatch by short type name, so the cast in each case matches the
							// case label.
							switch (webPart.GetType().Name)
							{
								case "XsltListViewWebPart":
									originalData = RetrieveDataFromList(webPart as XsltListViewWebPart, web);
									break;
								case "ListViewWebPart":
									originalData = RetrieveDataFromList(webPart as ListViewWebPart, web);
									break;
								case "BusinessDataListWebPart":
									originalData = RetrieveDataFromBdc(webPart as BusinessDataListWebPart);
									break;
								default:
									// Fallback for any other web part type: the table comes from
									// TableConsumerHelper under this data source's unique key, not
									// from the web part itself.
									originalData = TableConsumerHelper.GetTableData(this.Configuration.DataSourceUniqueKey);
									break;
							}

							// The web part is disposed only on the successful path, before the
							// table is returned.
							webPart.Dispose();
							return originalData;
						}
						catch (WeltetiaDataSourceException ex)
						{
							// Data-source exceptions pass through as they are; any other exception
							// becomes an SPException that carries only the original message.
							throw ex;
						}
						catch (Exception ex)
						{
							throw new SPException("Can not fetch data - " + ex.Message);
						}
						finally
						{
							manager.Web.Dispose();
						}
					}
				}
			}
		}

		public override IEnumerable<DataColumn> GetAllColumns()
		{
			return this.GetColumns(true);
		}

		public override DataSourceConnectResponse Connect(params object[] values)
		{
			// Expects values[0] as page URL and values[1] as consumer web part ID; with no values
			// it reports success without touching ConnectableWebParts.
			if (values.Length > 0)
			{
				ConnectableWebParts = GetProviderWebParts(values[0].ToString(), values[1].ToString());
				// An empty provider list counts as a failed connection.
				if (ConnectableWebParts.Count <= 0)
				{
					return new DataSourceConnectResponse(false, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Charts_NoWebpartInfoResponse"));
				}
				else
				{
					return new DataSourceConnectResponse(true, "Connection succeeded");
				}
			}
			else
			{
				return new DataSourceConnectResponse(true, DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_PageURL_Fetched"));
			}
		}

		/// <summary>
		/// Runs Connect with the page URL and web part ID, then pairs its response with the list
		/// that Connect just filled.
		/// </summary>
		public GetConnectableWebPartsResponse GetConnectableWebParts(string url, string webPartID)
		{
			var connectionResult = Connect(new[] { url, webPartID });
			return new GetConnectableWebPartsResponse(connectionResult, ConnectableWebParts);
		}

		/// <summary>
		/// Two passes over the page. The first adds every connectable web part of a supported type.
		/// The second adds providers wired to the given consumer through the "CCSPTableConsumer"
		/// point, and only if their type is unsupported, so no web part is listed twice.
		/// </summary>
		private IList<KeyValuePair<string, string>> GetProviderWebParts(string url, string webPartID)
		{
			IList<KeyValuePair<string, string>> connectableWebParts = new List<KeyValuePair<string, string>>();
			using (var site = new SPSite(SPContext.Current.Site.ID))
			{
				using (var web = site.OpenWeb(SPContext.Current.Web.ID))
				{
					using (var manager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(url), PersonalizationScope.Shared))
					{
						// retrieve all WP suitable for connection and add for the first time
						foreach (WebPart wp in manager.WebParts)
						{
							// Only web parts that allow connections and have a supported type are
							// added in this pass.
							if (wp.AllowConnect && SupportedWebPartTypes.Contains(wp.GetType().Name))
							{
								connectableWebParts.Add(new KeyValuePair<string, string>(wp.ID, wp.DisplayTitle));
								wp.Dispose();
							}
						}

						// retrieve connected WP and add if they are not in the SupportedWebPartTypes
						foreach (SPWebPartConnection connection in manager.SPWebPartConnections)
						{
							if (connection.ConsumerID.Equals(webPartID) && connection.ConsumerConnectionPointID.Equals("CCSPTableConsumer"))
							{
								// Looked up by the connection's provider ID to get its connect
								// flag, type and title.
								var provider = manager.WebParts[connection.ProviderID];
								if (provider.AllowConnect && !(SupportedWebPartTypes.Contains(provider.GetType().Name)))
								{
									connectableWebParts.Add(new KeyValuePair<string, string>(provider.ID, provider.DisplayTitle));
								}
								provider.Dispose();
							}
						}

						manager.Web.Dispose();
					}
				}
			}

			return connectableWebParts;
		}

		/// <summary>
		/// ListName, when non-empty, must parse as a GUID (a non-GUID value throws
		/// FormatException); otherwise ListId selects the list.
		/// </summary>
		private IEnumerable<DataColumn> GetColumnsList(bool normalize, XsltListViewWebPart webPart, SPWeb web)
		{
			SPList list;
			if (!string.IsNullOrEmpty(webPart.ListName))
			{
				var guid = new Guid(webPart.ListName);
				list = web.Lists[guid];
			}
			else
			{
				var id = webPart.ListId;
				list = web.Lists[id];
			}

			// XmlDefinition is the view XML; its ViewFields element decides which list fields
			// become columns.
			var viewDef = XDocument.Parse(webPart.XmlDefinition);

			return GetColumnsList(viewDef, list, normalize);
		}

		private DataColumn CreateColumnAndSetProperty(string columnName, Type columnDataType, string columnCaption)
		{
			var column = new DataColumn(columnName, columnDataType)
			{
				Caption = columnCaption
			};
			return column;
		}

		private IEnumerable<DataColumn> GetColumnsBdc(bool normalize, BusinessDataListWebPart webPart)
		{
			// Only the first entity instance is read to learn the schema. The normalize flag plays
			// no part here.
			DataTable tmpResultDatatable = new DataTable("BDC Data");
			ILobSystemInstance lobSystemInstance = webPart.LobSystemInstance;
			IEntity entity = webPart.BdcEntity;
			Microsoft.BusinessData.Runtime.IFilterCollection filters = entity.GetDefaultFinderFilters();
			Microsoft.BusinessData.Runtime.IEntityInstanceEnumerator entityEnumerator = entity.FindFiltered(filters, lobSystemInstance);
			// If there are no instances, the enumerator is closed and a localized no-data
			// exception is thrown, so column discovery needs at least one row.
			if (entityEnumerator.MoveNext())
			{
				// Populate the Table Column Information for the table defined for this entity
				foreach (DataColumn entityCol in entityEnumerator.Current.EntityAsDataTable.Columns)
				{
					tmpResultDatatable.Columns.Add(entityCol.ColumnName, entityCol.DataType);
				}
			}
			else
			{
				entityEnumerator.Close();
				throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedString("Exception_RemoteserverNodata"));
			}
			entityEnumerator.Close();

			// Remove redundant BdcIdentity field
			if (tmpResultDatatable.Columns.Contains("BdcIdentity"))
			{
				// BdcIdentity is removed only if the collection allows it, for example when no
				// constraint depends on it.
				if (tmpResultDatatable.Columns.CanRemove(tmpResultDatatable.Columns["BdcIdentity"]))
				{
					tmpResultDatatable.Columns.Remove("BdcIdentity");
				}
			}

			return tmpResultDatatable.Columns.Cast<DataColumn>();
		}
		/// <summary>
		/// Returns column metadata from given SharePoint list.
		/// </summary>
		/// <param name="viewDef"></param>
		/// <param name="list"></param>
		/// <param name="normalize">Normalize field names (for internal usage)</param>
		/// <returns></returns>
		private IEnumerable<DataColumn> GetColumnsList(XDocument viewDef, SPList list, bool normalize)
		{
			// The result is empty when the view XML has no ViewFields element.
			var columns = new List<DataColumn>();

			if (viewDef.Descendants("ViewFields").Count() > 0)
			{
				// Field names come from the Name attribute of each FieldRef in the first
				// ViewFields element only.
				var fields = viewDef.Descendants("ViewFields").First().Elements("FieldRef").Select(x => x.Attribute("Name").Value).ToList();

				foreach (SPField field in list.Fields)
				{
					// Visible fields other than attachments qualify, and User fields qualify even
					// when hidden.
					if (((field.Hidden == false) && (field.Type != SPFieldType.Attachments)) || (field.Type == SPFieldType.User))
					{
						// A field matches by internal name or by title; the Title field also
						// matches when the view shows it through LinkTitle or LinkTitleNoMenu.
						if (fields.Contains(field.InternalName) ||
							fields.Contains(field.Title) ||
							((fields.Contains("LinkTitle") || fields.Contains("LinkTitleNoMenu")) && field.InternalName == "Title"))
						{
							// With normalize, a Title field whose display title has been changed,
							// say to "Project", yields a column named "Project"; every other case
							// keeps the internal name, e.g. "Title".
							var fieldName = (field.InternalName != field.Title) && (field.InternalName == "Title") && normalize ? field.Title : field.InternalName;
							// Fields with a known value type use it. Calculated fields without one
							// are typed by output type: Number and Currency become double, and
							// Text, Boolean and DateTime map directly. Any other output type adds
							// no column.
							if (field.FieldValueType != null)
							{
								columns.Add(this.CreateColumnAndSetProperty(fieldName, field.FieldValueType, field.Title));
							}
							else if (field.Type == SPFieldType.Calculated)
							{
								switch ((field as SPFieldCalculated).OutputType)
								{
									case SPFieldType.Number:
									case SPFieldType.Currency:
										columns.Add(this.CreateColumnAndSetProperty(fieldName, typeof(double), field.Title));
										break;
									case SPFieldType.Text:
										columns.Add(this.CreateColumnAndSetProperty(fieldName, typeof(string), field.Title));
										break;
									case SPFieldType.Boolean:
										columns.Add(this.CreateColumnAndSetProperty(fieldName, typeof(bool), field.Title));
										break;
									case SPFieldType.DateTime:
										columns.Add(this.CreateColumnAndSetProperty(fieldName, typeof(DateTime), field.Title));
										break;
								}
							}
						}
					}
				}
			}
			return columns;
		}

		/// <summary>
		/// Same list selection as the XSLT overload, but the view XML is read from ListViewXml.
		/// </summary>
		private IEnumerable<DataColumn> GetColumnsList(bool normalize, ListViewWebPart webPart, SPWeb web)
		{
			SPList list;
			if (!string.IsNullOrEmpty(webPart.ListName))
			{
				Guid guid = new Guid(webPart.ListName);
				list = web.Lists[guid];
			}
			else
			{
				Guid id = webPart.ListId;
				list = web.Lists[id];
			}

			var viewDef = XDocument.Parse(webPart.ListViewXml);

			return GetColumnsList(viewDef, list, normalize);
		}

		/// <summary>
		/// Column source for web parts of any other type; names come from the consumed table as
		/// they are, since no normalization applies.
		/// </summary>
		private IEnumerable<DataColumn> GetColumnsTable()
		{
			// get all columns from chosen datatable
			var dataTable = TableConsumerHelper.GetTableData(this.Configuration.DataSourceUniqueKey);
			var allColumns = dataTable.Columns;
			return allColumns.Cast<DataColumn>();
		}

		/// <summary>
		/// Mirrors RetrieveData's lookup and dispatch. GetAllColumns passes true for display names,
		/// and the Columns cache passes false.
		/// </summary>
		private IEnumerable<DataColumn> GetColumns(bool normalize)
		{
			IEnumerable<DataColumn> availableColumns = null;
			ConnectableWebPartConfiguration settings = this.Configuration.ConnectableWebPartConfiguration;
			using (var site = new SPSite(SPContext.Current.Site.ID))
			{
				using (var web = site.OpenWeb(SPContext.Current.Web.ID))
				{
					using (var manager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(settings.WebPartURL), PersonalizationScope.Shared))
					{
						try
						{
							WebPart webPart = manager.WebParts[settings.WebPartID];
							// No WebPart info - raise exception
							if (webPart == null)
							{
								throw new WeltetiaDataSourceException(DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_Charts_NoWebpartInfoResponse"));
							}
							switch (webPart.GetType().Name)
							{
								case "XsltListViewWebPart":
									availableColumns = GetColumnsList(normalize, webPart as XsltListViewWebPart, web);
									break;
								case "ListViewWebPart":
									availableColumns = GetColumnsList(normalize, webPart as ListViewWebPart, web);
									break;
								case "BusinessDataListWebPart":
									availableColumns = GetColumnsBdc(normalize, webPart as BusinessDataListWebPart);
									break;
								default:
									availableColumns = GetColumnsTable();
									break;
							}

							webPart.Dispose();
							return availableColumns;
						}
						catch (WeltetiaDataSourceException ex)
						{
							throw ex;
						}
						catch (Exception ex)
						{
							throw new SPException("Can not fetch data - " + ex.Message);
						}
						finally
						{
							manager.Web.Dispose();
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns formatted datatable containing data from list included in given view.
		/// </summary>
		/// <param name="webPart">XsltListViewWebPart</param>
		/// <param name="web">SPWeb</param>
		/// <returns>DataTable</returns>
		private DataTable RetrieveDataFromList(XsltListViewWebPart webPart, SPWeb web)
		{
			SPList list;
			if (!string.IsNullOrEmpty(webPart.ListName))
			{
				var guid = new Guid(webPart.ListName);
				list = web.Lists[guid];
			}
			else
			{
				var id = webPart.ListId;
				list = web.Lists[id];
			}

			var viewDef = XDocument.Parse(webPart.XmlDefinition);

			return RetrieveDataFromList(viewDef, list);
		}

		/// <summary>
		/// Returns formatted datatable containing data from list included in given view.
		/// </summary>
		/// <param name="webPart">ListViewWebPart</param>
		/// <param name="web">SPWeb</param>
		/// <returns>DataTable</returns>
		private DataTable RetrieveDataFromList(ListViewWebPart webPart, SPWeb web)
		{
			SPList list;
			if (!string.IsNullOrEmpty(webPart.ListName))
			{
				var guid = new Guid(webPart.ListName);
				list = web.Lists[guid];
			}
			else
			{
				var id = webPart.ListId;
				list = web.Lists[id];
			}

			var viewDef = XDocument.Parse(webPart.ListViewXml);

			return RetrieveDataFromList(viewDef, list);
		}

		private DataTable RetrieveDataFromList(XDocument viewDef, SPList list)
		{
			// The view XML is rewritten before the query reads it, so the order of the next two
			// steps matters.
			SPQuery query = new SPQuery();

			// Override the RowLimit property from view, to prevent incomplete data fetch.
			viewDef.Descendants("RowLimit").FirstOrDefault().Value = list.ItemCount.ToString();

			// Set after RowLimit override.
			query.ViewXml = viewDef.ToString();

			var isExternalList = SharePointUtils.IsExternalList(list);
			DataTable results;
			// External lists with a DateTime field are built column by column from the view's
			// ViewFields XML; every other list goes through the helper that drops folder items.
			if (isExternalList && SPListDataHelper.ExternalListHasDateTimeField(list))
			{
				results = this.BuildDataTable(list.GetItems(query), viewDef.Descendants("ViewFields").First().ToString(SaveOptions.DisableFormatting));
			}
			else
			{
				// Fetch data from List and convert to DataTable, in case of Document Library exclude Folders.
				results = SPListDataHelper.BuildDataTableExcludingFolders(list.GetItems(query));
			}

			// Raise exception when no data was fetched
			if (results == null)
			{
				// A null result is reported with the list and the full view XML in
				// AdditionalInformation.
				throw new WeltetiaDataSourceException(string.Format(DataSourceLocalizationSettings.CommonStrings.GetLocalizedString("WP_CurrentSettingProducedNoresultMsg"))) { AdditionalInformation = "List Name: " + list + Environment.NewLine + "View XML: " + query.ViewXml };
			}

			// Special treat for Title field when query include LinkTitle, LinkTitleNoMenu
			if (results.Columns.Contains("LinkTitle") && !results.Columns.Contains("Title"))
			{
				results.Columns["LinkTitle"].ColumnName = "Title";
			}
			else if (results.Columns.Contains("LinkTitleNoMenu") && !results.Columns.Contains("Title"))
			{
				results.Columns["LinkTitleNoMenu"].ColumnName = "Title";
			}

			// move Title column on to second place
			if (results.Columns.Contains("Title"))
			{
				// Ordinal 1 places Title second, after whatever column is first.
				results.Columns["Title"].SetOrdinal(1);
			}

			// rename datatable columns to normalized name
			var dictionary = SPListDataHelper.GetTransformDictionary(true, Columns);
			SPListDataHelper.RenameDataTableColumns(results, dictionary);

			// set caption and data type for calculated columns
			SPListDataHelper.ProcessCalculatedColumns(results, Columns);

			// refactor multi value columns, separator is taken from Configuration.MultiValueValueSeparator	
			SPListDataHelper.ManageMultiChoiceFieldValue(results, Columns);

			// Pruning happens last, so it sees the renamed columns.
			return RemoveNonViewFields(results);
		}

		/// <summary>
		/// Removes columns, which are not part of view.
		/// </summary>
		/// <param name="originalData">Original DataTable.</param>
		/// <returns>DataTable with columns only from SPView.</returns>
		private DataTable RemoveNonViewFields(DataTable originalData)
		{
			// Column names are mapped to captions with an ignore-case comparer. Two cached columns
			// whose names differ only by case would make ToDictionary throw.
			var columns = Columns.ToDictionary(x => x.ColumnName, y => y.Caption, StringComparer.OrdinalIgnoreCase);

			// A result column survives if its name equals any cached column name or caption. The
			// list is materialized first so removal does not alter the collection being
			// enumerated.
			foreach (var column in originalData.Columns.Cast<DataColumn>().Where(x => !columns.Keys.Contains(x.ColumnName) && !columns.Values.Contains(x.ColumnName)).ToList())
			{
				originalData.Columns.Remove(column.ColumnName);
			}

			return originalData;
		}
		private DataTable BuildDataTable(SPListItemCollection tmpResult, string viewFields)
		{
			// Fetch data from collection
			DataTable dataTable = new DataTable();

			// get only internal names from the set view
			IDictionary<string, Type> columns;
			// With no ViewFields XML, every normalized column is allowed; otherwise the allowed
			// set is narrowed to the view's FieldRef names.
			if (string.IsNullOrEmpty(viewFields))
			{
				// GetColumns(true) opens the site, web and web part manager again for each call.
				columns = SPListDataHelper.GetColumnsAsDictionary(GetColumns(true).ToList());
			}
			else
			{
				// The ViewFields fragment is wrapped in a Root element so that XElement.Parse
				// receives a single root.
				var viewFieldsColumns = XElement.Parse("<Root>" + viewFields + "</Root>").Descendants("FieldRef").Attributes("Name").Select(x => x.Value).ToList();
				columns =
					SPListDataHelper.GetColumnsAsDictionary(GetColumns(true).ToList())
						.Where(x => viewFieldsColumns.Contains(x.Key))
						.ToDictionary(x => x.Key, x => x.Value);
			}

			// Only fields of the result whose internal name is in the allowed set become columns,
			// each typed by its field value type and captioned with its title.
			foreach (SPField column in tmpResult.Fields)
			{
				if (columns.Keys.Contains(column.InternalName))
				{
					DataColumn dataColumn = new DataColumn();
					dataColumn.Caption = column.Title;
					dataColumn.ColumnName = column.InternalName;
					dataColumn.DataType = column.FieldValueType;
					dataTable.Columns.Add(dataColumn);
				}
			}

			// process rows
			foreach (SPListItem item in tmpResult)
			{
				// FormatDataTable returns the table it was given, with this item's row added, and
				// the loop carries it on to the next item.
				dataTable = SPListDataHelper.FormatDataTable(dataTable, item, columns);
			}
			return dataTable;
		}

		private DataTable RetrieveDataFromBdc(BusinessDataListWebPart webPart)
		{
			// Unlike GetColumnsBdc, zero entity instances give an empty table with no columns
			// rather than an exception.
			DataTable tmpResultDatatable = new DataTable("BDC Data");
			ILobSystemInstance lobSystemInstance = webPart.LobSystemInstance;
			IEntity entity = webPart.BdcEntity;
			Microsoft.BusinessData.Runtime.IFilterCollection filters = entity.GetDefaultFinderFilters();
			var entityEnumerator = entity.FindFiltered(filters, lobSystemInstance);
			// rowIndex only marks the first instance, whose table schema defines the columns for
			// all later rows.
			int rowIndex = 0;
			while (entityEnumerator.MoveNext())
			{
				DataTable tmpDT = entityEnumerator.Current.EntityAsDataTable;
				// Only include the dataset of the 1st entity, assuming all entities have the same structure
				if (rowIndex == 0)
				{
					// Populate the Table Column Information for the table defined for this entity
					foreach (DataColumn entityCol in tmpDT.Columns)
					{
						tmpResultDatatable.Columns.Add(entityCol.ColumnName, entityCol.DataType);
					}
				}
				rowIndex++;

				// Add the single row of this entity to the returned data table
				var itemArray = tmpDT.Rows[0].ItemArray;
				// The item array is passed to Utils.ParseRow before Rows.Add, so whatever the call
				// changes in the array is what the row stores.
				Utils.ParseRow(itemArray);
				tmpResultDatatable.Rows.Add(itemArray);
			}
			entityEnumerator.Close();

			// Remove redundant BdcIdentity field
			if (tmpResultDatatable.Columns.Contains("BdcIdentity"))
			{
				// BdcIdentity is removed after all rows are added, which drops its values from
				// every row at once.
				if (tmpResultDatatable.Columns.CanRemove(tmpResultDatatable.Columns["BdcIdentity"]))
				{
					tmpResultDatatable.Columns.Remove("BdcIdentity");
				}
			}
			return tmpResultDatatable;
		}
	}
}
