/*
 * Supplies chart data taken from another web part on a SharePoint page. A JSON setting names that
 * page's URL and the web part's ID. RetrieveData and GetColumns open the page's shared web part
 * manager, find that part and branch on its runtime type name to list-view, XSLT list-view or BDC
 * readers. Other types fall back to a table-consumer helper keyed by this chart's own web part ID.
 * List rows are queried with the source part's own view XML, then renamed, post-processed and
 * trimmed against the lazily cached Columns definitions. Connect and GetProviderWebParts list the
 * parts on a page that can feed the chart.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Portal.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Newtonsoft.Json;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using TableConsumerHelper = Weltetia.Data.Sources.Components.TableConsumerHelper;

namespace Weltetia.Charts.Business.Providers
{
    public class ConnectableWebPartsProvider : DataTableBasedDataProvider
    {
        /// <summary>
        /// Cache behind Columns; stays null until the first read and is refilled only if set back
        /// to null.
        /// </summary>
        private IList<DataColumnDefinition> _columns;

        /// <summary>
        /// First read runs GetColumns(false), so the Title field keeps its internal name; that call
        /// does a full page and web part lookup. RetrieveDataFromList and RemoveNonViewFields both
        /// depend on this, so the first data load opens the source page twice.
        /// </summary>
        protected IList<DataColumnDefinition> Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = GetColumns(false);
                }
                return _columns;
            }
            set { _columns = value; }
        }

        /// <summary>
        /// Matched against the exact runtime type name, not by inheritance, so a subclass with
        /// another name is treated as an unsupported type.
        /// </summary>
        private List<string> SupportedWebPartTypes = new List<string>()
        {
            "XsltListViewWebPart", "ListViewWebPart", "BusinessDataListWebPart"
        };

        public ConnectableWebPartsProvider(ProviderConfiguration configuration)
            : base(configuration)
        {
        }

        /// <summary>
        /// Returns the rows of the configured source part. The JSON configuration is deserialized
        /// again on each call, and its WebPartUrl is made relative before the page's shared-scope
        /// manager is opened.
        /// </summary>
        protected override DataTable RetrieveData()
        {
            var config = JsonConvert.DeserializeObject<ConnectedWebPartConfiguration>(Configuration.ConnectedWebPart);
            DataTable dataTable = null;

            // Fresh SPSite and SPWeb objects are built from the current context's IDs, so the
            // using blocks can dispose them without touching the context's own objects.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            using (SPLimitedWebPartManager manager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(config.WebPartUrl), PersonalizationScope.Shared))
            {
                try
                {
                    // try to take the webpart from source page on which it was placed
                    WebPart srcPart = manager.WebParts[config.WebPartID];

                    // The branch depends on the type name string; each case casts to the matching
                    // class before reading list or BDC details.
                    switch (srcPart.GetType().Name)
                    {
                        case "XsltListViewWebPart":
                            dataTable = RetrieveDataFromList((XsltListViewWebPart)srcPart, web);
                            break;
                        case "ListViewWebPart":
                            dataTable = RetrieveDataFromList((ListViewWebPart)srcPart, web);
                            break;
                        case "BusinessDataListWebPart":
                            dataTable = RetrieveDataFromBdc((BusinessDataListWebPart)srcPart);
                            break;
                        default:
                            // The default branch reads table data by Configuration.WebPartId,
                            // which is this chart's part, not config.WebPartID.
                            dataTable = TableConsumerHelper.GetTableData(Configuration.WebPartId);
                            break;
                    }
                    srcPart.Dispose();

                    return dataTable;
                }
                catch (WeltetiaChartsException ex)
                {
                    // Chart exceptions pass through unchanged, keeping the AdditionalInfo set by
                    // the list reader; any other failure becomes an SPException carrying only the
                    // original message.
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw new SPException("Can not fetch data - " + ex.Message);
                }
                finally
                {
                    // Runs before the using blocks dispose the manager, web and site.
                    manager.Web.Dispose();
                }
            }
        }

        /// <summary>
        /// The public form asks for normalized names, so a Title field with a different display
        /// title is reported under that display title.
        /// </summary>
        public override IList<DataColumnDefinition> GetColumns()
        {
            return GetColumns(true);
        }

        /// <summary>
        /// values[0] is taken as a page URL; success needs at least one part from
        /// GetProviderWebParts. With no arguments the call reports success with a localized message
        /// instead.
        /// </summary>
        public override InfoResponse Connect(params object[] values)
        {
            if (values.Length > 0)
            {
                IList<Instance> webParts = GetProviderWebParts(values[0].ToString());
                if (webParts.Count > 0)
                {
                    return new InfoResponse(true, "Connection succeeded");
                }
                else
                {
                    return new InfoResponse(false, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_Charts_NoWebpartInfoResponse"));
                }
            }

            return new InfoResponse(true, ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_PageURL_Fetched"));
        }

        /// <summary>
        /// Builds the selectable sources in two passes over the page at url. First, every part that
        /// allows connections and has a supported type name. Second, providers already wired to
        /// this chart's CCSPTableConsumer connection point, kept only if their type is not
        /// supported, so the first pass never added them. Each inspected part is disposed
        /// afterwards.
        /// </summary>
        public override IList<Instance> GetProviderWebParts(string url)
        {
            IList<Instance> result = new List<Instance>();

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            using (SPLimitedWebPartManager manager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(url), PersonalizationScope.Shared))
            {
                foreach (WebPart part in manager.WebParts)
                {
                    if (part.AllowConnect && SupportedWebPartTypes.Contains(part.GetType().Name))
                    {
                        result.Add(new Instance(part.DisplayTitle, part.ID));
                    }
                    part.Dispose();
                }

                foreach (SPWebPartConnection conn in manager.SPWebPartConnections)
                {
                    if (conn.ConsumerID.Equals(Configuration.WebPartId) && conn.ConsumerConnectionPointID.Equals("CCSPTableConsumer"))
                    {
                        WebPart part = manager.WebParts[conn.ProviderID];

                        if (part.AllowConnect && !SupportedWebPartTypes.Contains(part.GetType().Name))
                        {
                            result.Add(new Instance(part.DisplayTitle, part.ID));
                        }

                        part.Dispose();
                    }
                }
                manager.Web.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Same lookup as RetrieveData, but returns column definitions; normalize is passed down to
        /// the list and BDC readers.
        /// </summary>
        private IList<DataColumnDefinition> GetColumns(bool normalize)
        {
            IList<DataColumnDefinition> result = null;
            var config = JsonConvert.DeserializeObject<ConnectedWebPartConfiguration>(Configuration.ConnectedWebPart);

            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
            using (SPLimitedWebPartManager manager = web.GetLimitedWebPartManager(URLHelper.GetRelativeURL(config.WebPartUrl), PersonalizationScope.Shared))
            {
                try
                {
                    WebPart srcPart = manager.WebParts[config.WebPartID];
                    switch (srcPart.GetType().Name)
                    {
                        case "XsltListViewWebPart":
                            result = GetColumnsList(normalize, (XsltListViewWebPart)srcPart, web);
                            break;
                        case "ListViewWebPart":
                            result = GetColumnsList(normalize, (ListViewWebPart)srcPart, web);
                            break;
                        case "BusinessDataListWebPart":
                            result = GetColumnsBdc(normalize, (BusinessDataListWebPart)srcPart);
                            break;
                        default:
                            result = GetColumnsTable();
                            break;

                    }
                    srcPart.Dispose();

                    return result;
                }
                catch (WeltetiaChartsException ex)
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

        /// <summary>
        /// ListName, when present, must be a GUID string; new Guid throws on any other text, and
        /// GetColumns reports that as an SPException. Otherwise the list is found by ListId.
        /// XmlDefinition supplies the view XML.
        /// </summary>
        private IList<DataColumnDefinition> GetColumnsList(bool normalize, XsltListViewWebPart webPart, SPWeb web)
        {
            SPList list;
            if (!string.IsNullOrEmpty(webPart.ListName))
            {
                list = web.Lists[new Guid(webPart.ListName)];
            }
            else
            {
                var listId = webPart.ListId;
                list = web.Lists[webPart.ListId];
            }

            XDocument viewDef = XDocument.Parse(webPart.XmlDefinition);
            return GetColumnsList(viewDef, list, normalize);
        }

        /// <summary>
        /// Same list lookup as the XSLT overload; the view XML comes from ListViewXml.
        /// </summary>
        private IList<DataColumnDefinition> GetColumnsList(bool normalize, ListViewWebPart webPart, SPWeb web)
        {

            SPList list;
            if (!string.IsNullOrEmpty(webPart.ListName))
            {
                list = web.Lists[new Guid(webPart.ListName)];
            }
            else
            {
                var listId = webPart.ListId;
                list = web.Lists[webPart.ListId];
            }

            XDocument viewDef = XDocument.Parse(webPart.ListViewXml);

            return GetColumnsList(viewDef, list, normalize);


        }

        /// <summary>
        /// Returns an empty list when the view has no ViewFields element. Only the first ViewFields
        /// element is read, and a FieldRef without a Name attribute throws.
        /// </summary>
        private IList<DataColumnDefinition> GetColumnsList(XDocument viewDef, SPList list, bool normalize)
        {
            List<DataColumnDefinition> result = new List<DataColumnDefinition>();

            if (viewDef.Descendants("ViewFields").Count() > 0)
            {
                List<string> viewFieldsColumns = viewDef.Descendants("ViewFields").First().Elements("FieldRef").Select(x => x.Attribute("Name").Value).ToList();
                foreach (SPField field in list.Fields)
                {
                    // A field qualifies when it is visible and not Attachments, or is a User field
                    // even if hidden. It must also appear in the view by internal name or display
                    // title. LinkTitle or LinkTitleNoMenu in the view brings in the Title field.
                    if (((!field.Hidden && field.Type != SPFieldType.Attachments) || field.Type == SPFieldType.User) &&
                        (viewFieldsColumns.Contains(field.InternalName) ||
                        viewFieldsColumns.Contains(field.Title) ||
                        ((viewFieldsColumns.Contains("LinkTitle") || viewFieldsColumns.Contains("LinkTitleNoMenu"))
                        && field.InternalName == "Title")))
                    {
                        // Only the Title field is ever renamed, and only when normalize is true.
                        // Example: Title shown as "Product" gives "Product" with normalize true
                        // and "Title" with false. Every other field keeps its internal name.
                        string title = field.InternalName != field.Title && field.InternalName == "Title" && normalize ? field.Title : field.InternalName;

                        // A known value type is used directly. A calculated field without one is
                        // typed by its output type, and other output types are skipped.
                        // Non-calculated fields without a value type are also skipped.
                        if (field.FieldValueType != null)
                        {
                            result.Add(new DataColumnDefinition(title, field.FieldValueType.ToString(), field.Title));
                        }
                        else if (field.Type == SPFieldType.Calculated)
                        {
                            switch (((SPFieldCalculated)field).OutputType)
                            {
                                case SPFieldType.Currency:
                                case SPFieldType.Number:
                                    result.Add(new DataColumnDefinition(title, typeof(Double).ToString(), field.Title));
                                    continue;
                                case SPFieldType.Text:
                                    result.Add(new DataColumnDefinition(title, typeof(String).ToString(), field.Title));
                                    continue;
                                case SPFieldType.Boolean:
                                    result.Add(new DataColumnDefinition(title, typeof(Boolean).ToString(), field.Title));
                                    continue;
                                case SPFieldType.DateTime:
                                    result.Add(new DataColumnDefinition(title, typeof(DateTime).ToString(), field.Title));
                                    continue;
                                default:
                                    continue;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Learns the BDC columns from the first instance returned by the default finder filters.
        /// An empty result throws a localized exception, which GetColumns wraps. The enumerator is
        /// closed in the finally block even when that throws.
        /// </summary>
        private IList<DataColumnDefinition> GetColumnsBdc(bool normalize, BusinessDataListWebPart webPart)
        {
            DataTable dataTable = new DataTable("BDC Data");

            ILobSystemInstance lobSystemInstance = webPart.LobSystemInstance;
            IEntity entityDefinition = webPart.BdcEntity;

            IFilterCollection filters = entityDefinition.GetDefaultFinderFilters();
            IEntityInstanceEnumerator entitiesEnumerator = entityDefinition.FindFiltered(filters, lobSystemInstance);

            try
            {
            if (entitiesEnumerator.MoveNext())
            {
                foreach (DataColumn column in entitiesEnumerator.Current.EntityAsDataTable.Columns)
                {
                    dataTable.Columns.Add(column.ColumnName, column.DataType);
                }
            }
            else
            {
                throw new Exception(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_RemoteserverNodata"));
            }
            }
            finally
            {
                entitiesEnumerator.Close();
            }

            // BdcIdentity is dropped when the collection allows it, so it never appears as a chart
            // column.
            if (dataTable.Columns.Contains("BdcIdentity") && dataTable.Columns.CanRemove(dataTable.Columns["BdcIdentity"]))
            {
                dataTable.Columns.Remove("BdcIdentity");
            }

            return ConvertDataColumnToDataColumnDefenition(dataTable.Columns);
        }

        /// <summary>
        /// Reads this chart's own connected table data only to take its column schema.
        /// </summary>
        private IList<DataColumnDefinition> GetColumnsTable()
        {
            DataTable data = TableConsumerHelper.GetTableData(Configuration.WebPartId);
            return ConvertDataColumnToDataColumnDefenition(data.Columns);
        }


        /// <summary>
        /// Resolves the list the same way as the column readers, with ListName taken as a GUID,
        /// then queries with the part's XmlDefinition.
        /// </summary>
        private DataTable RetrieveDataFromList(XsltListViewWebPart webPart, SPWeb web)
        {
            SPList list;
            if (!string.IsNullOrEmpty(webPart.ListName))
            {
                list = web.Lists[new Guid(webPart.ListName)];
            }
            else
            {
                var listId = webPart.ListId;
                list = web.Lists[webPart.ListId];
            }

            XDocument viewDef = XDocument.Parse(webPart.XmlDefinition);
            return RetrieveDataFromList(viewDef, list);
        }

        private DataTable RetrieveDataFromList(ListViewWebPart webPart, SPWeb web)
        {
            SPList list;
            if (!string.IsNullOrEmpty(webPart.ListName))
            {
                list = web.Lists[new Guid(webPart.ListName)];
            }
            else
            {
                var listId = webPart.ListId;
                list = web.Lists[webPart.ListId];
            }

            XDocument viewDef = XDocument.Parse(webPart.ListViewXml);
            return RetrieveDataFromList(viewDef, list);
        }

        /// <summary>
        /// Queries the list with the view XML and shapes the result. The view definition is parsed
        /// fresh by each caller, so the changes made here stay local to this query.
        /// </summary>
        private DataTable RetrieveDataFromList(XDocument viewDef, SPList list)
        {
            DataTable result;
            SPQuery query = new SPQuery();
            XElement rowLimit = viewDef.Descendants("RowLimit").FirstOrDefault();
            // RowLimit is replaced by the list's item count so all items come back instead of one
            // view page. Example: a view limited to 30 rows on a 250-item list returns 250 rows.
            if (rowLimit != null)
            {
                rowLimit.Value = list.ItemCount.ToString();
            }

            query.ViewXml = viewDef.ToString();

            // External lists with a DateTime field are built column by column through
            // BuildDataTable. All other lists go through the helper that leaves out folders.
            if (SharePointUtils.IsExternalList(list) && ListDataHelper.ExternalListHasDateTimeField(list))
            {
                result = BuildDataTable(list.GetItems(query), viewDef.Descendants("ViewFields").First().ToString(SaveOptions.DisableFormatting));
            }
            else
            {
                result = ListDataHelper.BuildDataTableExcludingFolders(list.GetItems(query));
            }

            // A null table becomes a chart exception whose AdditionalInfo holds the list and view
            // XML; RetrieveData rethrows it unchanged.
            if (result == null)
            {
                string additionalInfoMessage = "List Name: " + list + System.Environment.NewLine +
                                                "View XML: " + query.ViewXml;
                throw new WeltetiaChartsException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_CurrentSettingProducedNoresultMsg"))) 
                {
                    AdditionalInfo = additionalInfoMessage
                };
            }

            // A link column becomes Title only when no Title column exists; LinkTitle is checked
            // before LinkTitleNoMenu.
            if (result.Columns.Contains("LinkTitle") && !result.Columns.Contains("Title"))
            {
                result.Columns["LinkTitle"].ColumnName = "Title";
            }
            else if (result.Columns.Contains("LinkTitleNoMenu") && !(result.Columns.Contains("Title")))
            {
                result.Columns["LinkTitleNoMenu"].ColumnName = "Title";
            }

            // Moves Title to the second position in the table.
            if (result.Columns.Contains("Title"))
            {
                result.Columns["Title"].SetOrdinal(1);
            }

            // These three helpers all read the cached Columns definitions, so the first call here
            // loads that cache.
            ListDataHelper.RenameDataTableColumns(result, ListDataHelper.GetTransformDictionary(true, Columns));
            ListDataHelper.ProcessCalculatedColumns(result, Columns);
            ListDataHelper.ManageMultiChoiceFieldValue(result, Columns);

            // Last step: drops columns the definitions don't cover.
            return RemoveNonViewFields(result);
        }

        /// <summary>
        /// Builds the BDC table. Columns come from the first instance, and each instance adds only
        /// row 0 of its EntityAsDataTable. With no instances it returns an empty table with no
        /// columns, while GetColumnsBdc throws in that case.
        /// </summary>
        private DataTable RetrieveDataFromBdc(BusinessDataListWebPart webPart)
        {
            DataTable dataTable = new DataTable("BDC Data");

            ILobSystemInstance lobSystemInstance = webPart.LobSystemInstance;
            IEntity entityDefinition = webPart.BdcEntity;

            IFilterCollection filters = entityDefinition.GetDefaultFinderFilters();
            IEntityInstanceEnumerator entitiesEnumerator = entityDefinition.FindFiltered(filters, lobSystemInstance);
            int i = 0;
            while (entitiesEnumerator.MoveNext())
            {
                DataTable dt = entitiesEnumerator.Current.EntityAsDataTable;

                if (i == 0)
                {
                    foreach (DataColumn column in dt.Columns)
                    {
                        dataTable.Columns.Add(column.ColumnName, column.DataType);
                    }
                }

                i++;
                Weltetia.Common.Utils.Utils.ParseRow(dt.Rows[0].ItemArray);
                dataTable.Rows.Add(dt.Rows[0].ItemArray);
            }
            entitiesEnumerator.Close();

            if (dataTable.Columns.Contains("BdcIdentity") && dataTable.Columns.CanRemove(dataTable.Columns["BdcIdentity"]))
            {
                dataTable.Columns.Remove("BdcIdentity");
            }

            return dataTable;
        }

        /// <summary>
        /// Builds the table for external lists field by field. Candidate names come from the
        /// normalized definitions. When view fields are given, they are narrowed to keys found
        /// among the FieldRef Name values, parsed after wrapping the fragment in a Root element.
        /// </summary>
        private DataTable BuildDataTable(SPListItemCollection tmpResult, string viewFields)
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();
            IDictionary<string, string> columnNames;
            if (string.IsNullOrEmpty(viewFields))
            {
                // Each GetColumns(true) call reopens the source page.
                columnNames = GetColumnsAsDictionary(GetColumns(true));
            }
            else
            {
                List<string> viewFieldsColumns = XElement.Parse("<Root>" + viewFields + "</Root>").Descendants("FieldRef").Attributes("Name").Select(x => x.Value).ToList();
                columnNames = GetColumnsAsDictionary(GetColumns(true)).Where(x => viewFieldsColumns.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            }

            // A column is created only for fields whose internal name is a candidate key; it takes
            // the field's display title as caption and its value type as data type.
            foreach (SPField column in tmpResult.Fields)
            {
                if (columnNames.Keys.Contains(column.InternalName))
                {
                    System.Data.DataColumn dataColumn = new System.Data.DataColumn();
                    dataColumn.Caption = column.Title;
                    dataColumn.ColumnName = column.InternalName;
                    dataColumn.DataType = column.FieldValueType;
                    dataTable.Columns.Add(dataColumn);
                }
            }
            foreach (SPListItem item in tmpResult)
            {
                // FormatDataTable returns the table to use for the next item, so the result is
                // reassigned on each pass.
                dataTable = ListDataHelper.FormatDataTable(dataTable, item, columnNames);
            }
            return dataTable;
        }

        /// <summary>
        /// Keeps a column when its name matches a definition's ColumnName, compared without case,
        /// or equals a definition's Title exactly. ToDictionary throws if two definitions share a
        /// ColumnName apart from case.
        /// </summary>
        private DataTable RemoveNonViewFields(DataTable originalData)
        {
            var columns = Columns.ToDictionary(x => x.ColumnName, x => x.Title, StringComparer.OrdinalIgnoreCase);
            // The matches are copied with ToList before removal, because changing Columns while
            // enumerating it would throw.
            foreach (DataColumn column in originalData.Columns.Cast<DataColumn>().Where(x => !columns.Keys.Contains(x.ColumnName) && !columns.Values.Contains(x.ColumnName)).ToList())
            {
                originalData.Columns.Remove(column.ColumnName);
            }

            return originalData;
        }
    }
}
