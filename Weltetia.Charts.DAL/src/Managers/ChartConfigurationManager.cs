/*
 * Reads, caches and deletes the chart settings of each web part, kept in one hidden generic list
 * with one item per web part, keyed by the WebPartId text column. Reads check the
 * WebPartPropertyManager change cache first. Only when nothing is cached do they run a one-row
 * CAML query and map the item into a ChartConfiguration, adding its data sets from DataSetManager
 * and a Categories object. Save writes only to that cache, and also loads and caches provider
 * settings for the same web part when none are cached yet. Deletion removes the item's data sets
 * before the item itself, because the data sets are tied to the item ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using Weltetia.Charts.DAL.Charts;
using System.Web;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.DAL.Helpers;
using Weltetia.Common.Utils.Extension;
using Dev.SharePoint.Utils.Extensions;
using Newtonsoft.Json;
using System.Data;
using Weltetia.Charts.Logs;

namespace Weltetia.Charts.DAL.Managers
{
    /// <summary>
    /// Every list operation inherited from DataManager targets ListTitle, which the constructors
    /// below set.
    /// </summary>
    public class ChartConfigurationManager : DataManager
    {
        /// <summary>
        /// Internal column names shared by CreateList, the read converter and the queries, so a
        /// rename must change them all. DrillDownGroupDatesBy maps to the column name
        /// "GroupDatesBy", not to its own constant name.
        /// </summary>
        public static class List
        {
            /// <summary>
            /// Title of the chart configuration list
            /// </summary>
            public const string ListTitle = "WeltetiaCharts_ChartConfiguration";
            /// <summary>
            /// Get checks the list with this title for the web part's ID. If found, data sets are
            /// read from the list titled "Data Set" instead of the DataSetManager default.
            /// </summary>
            public const string ListObsoleteTitle = "Chart Configuration";
            /// <summary>
            /// Description of the chart configuration list
            /// </summary>
            public const string ListDescription = "Chart Configuration";

            /// <summary>
            /// Field contains the reference to the webpart
            /// </summary>
            /// <remarks>
            /// It's NOT defined as Lookup field due to compatibility issues.
            /// </remarks>
            public const string WebPartId = "WebPartId";
            /// <summary>
            /// The field contains serialized representation of the widget
            /// </summary>
            public const string Settings = "Settings";
            /// <summary>
            /// Height of the rendered chart
            /// </summary>
            public const string Height = "Height";
            /// <summary>
            /// Width of the rendered chart
            /// </summary>
            public const string Width = "Width";
            /// <summary>
            /// Render type of the chart
            /// </summary>
            public const string Type = "Type";
            /// <summary>
            /// Data Provider Name
            /// </summary>
            public const string ProviderName = "ProviderName";
            /// <summary>
            /// Flag to indicate whether to allow all fields for connection
            /// </summary>
            public const string AllowAllFieldsForConnection = "AllowAllFieldsForConnection";
            /// <summary>
            /// Categories Column Name
            /// </summary>
            public const string CategoriesColumnName = "CategoriesColumnName";
            /// <summary>
            /// Categories Attributes
            /// </summary>
            public const string CategoriesAttributes = "CategoriesAttributes";
            /// <summary>
            /// Categories Sort Type
            /// </summary>
            public const string CategoriesSort = "CategoriesSort";
            /// <summary>
            /// Categories sorting column name
            /// </summary>
            public const string CategoriesSortColumn = "CategoriesSortColumn";
            /// <summary>
            /// The categories date display format
            /// </summary>
            public const string CategoriesDateDisplayFormat = "CategoriesDateDisplayFormat";
            /// <summary>
            /// Messages in JSON format
            /// </summary>
            public const string Messages = "Messages";
            /// <summary>
            /// Flag to indicate whether to enable batch mode
            /// </summary>
            public const string BatchMode = "BatchMode";
            /// <summary>
            /// Flag to indicate whether to set the chart to render on flash or html5
            /// </summary>
            public const string IsFlashRender = "IsFlashRender";
            /// <summary>
            /// Flag to indicate whether to Dynamic Filter or not
            /// </summary>
            public const string IsDynamicFilterEnabled = "IsDynamicFilterEnabled";
            /// <summary>
            /// Dynamic Filter configuration
            /// </summary>
            public const string DynamicFilterConfiguration = "DynamicFilterConfiguration";
            /// <summary>
            /// Column wise sorting in drill down
            /// </summary>
            public const string DrillDownSort = "DrillDownSort";
            /// <summary>
            /// On which axis sorting has to be done in drill down
            /// </summary>
            public const string DrillDownSortAxis = "DrillDownSortAxis";
            /// <summary>
            /// Group by for drill down
            /// </summary>
            public const string DrillDownGroupBy = "DrillDownGroupBy";
            /// <summary>
            /// Aggregate function for drill down
            /// </summary>
            public const string DrillDownFunction = "DrillDownFunction";
            /// <summary>
            /// GroupDatesBy parameter for drill down
            /// </summary>
            public const string DrillDownGroupDatesBy = "GroupDatesBy";
            /// <summary>
            /// DrillDownLocation parameter
            /// </summary>
            public const string DrillDownLocation = "DrillDownLocation";
            /// <summary>
            /// Flag to indicate whether the chart can be changed at runtime during drill down
            /// </summary>
            public const string DrillDownChangeChartAtRuntime = "DrillDownChangeChartAtRuntime";

            /// <summary>
            /// Multi Level drill down configuration
            /// </summary>
            public const string MultiLevelDrillDownConfig = "MultiLevelDrillDownConfig";
        }
        /// <summary>
        /// Returns the same text as List.ListDescription. CreateList passes it when the list is
        /// created.
        /// </summary>
        public override string ListDescription
        {
            get { return "Chart Configuration"; }
        }

        private string wpTitle = string.Empty;
        private string pagePath = string.Empty;

        /// <summary>
        /// Chaining to the parameterless base leaves UseAdminCrendentials false, so every SPObjects
        /// context opened by this manager gets false.
        /// </summary>
        public ChartConfigurationManager()
            : base()
        {
            ListTitle = List.ListTitle;
        }
        /// <summary>
        /// Only this overload keeps a caller-supplied list title, for example the obsolete list.
        /// The other constructors always use List.ListTitle.
        /// </summary>
        public ChartConfigurationManager(bool useAdminCredentials, string listTitle)
            : base(useAdminCredentials, listTitle)
        {
        }
        public ChartConfigurationManager(bool useAdminCredentials)
            : base(useAdminCredentials)
        {
            ListTitle = List.ListTitle;
        }
        /// <summary>
        /// Creates the list or configures an existing one through ListHelper. The callback hides
        /// the list and runs CheckColumnDefinition for each settings column, passing its
        /// SPFieldType, a flag and, for most columns, a trailing value. Adding a setting means
        /// adding a column here and reading it in Get.
        /// </summary>
        public override SPList CreateList(SPWeb web)
        {
            return ListHelper.CreateList(web, ListTitle, ListDescription, SPListTemplateType.GenericList,
                                         delegate(SPList list)
                                             {
                                                 // A hidden list does not appear in the site's normal
                                                 // navigation and list views.
                                                 list.Hidden = true;
                                                 ListHelper.CheckColumnDefinition(list, List.WebPartId, SPFieldType.Text, true);
                                                 ListHelper.CheckColumnDefinition(list, List.Settings, SPFieldType.Note, false);

                                                 ListHelper.CheckColumnDefinition(list, List.Type, SPFieldType.Integer, false, 0);
                                                 ListHelper.CheckColumnDefinition(list, List.Height, SPFieldType.Integer, false, 0);
                                                 ListHelper.CheckColumnDefinition(list, List.Width, SPFieldType.Integer, false, 0);
                                                  ListHelper.CheckColumnDefinition(list, List.ProviderName, SPFieldType.Text, true);
                                                  ListHelper.CheckColumnDefinition(list, List.AllowAllFieldsForConnection, SPFieldType.Text, false, "true");
                                                  ListHelper.CheckColumnDefinition(list, List.CategoriesColumnName, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.CategoriesAttributes, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.CategoriesSort, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.CategoriesSortColumn, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.CategoriesDateDisplayFormat, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.Messages, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.BatchMode, SPFieldType.Boolean, false, false);

                                                 ListHelper.CheckColumnDefinition(list, List.IsFlashRender, SPFieldType.Boolean, false, true);

                                                 ListHelper.CheckColumnDefinition(list, List.IsDynamicFilterEnabled, SPFieldType.Boolean, false, false);
                                                 // The two multi-line Note columns below get this
                                                 // field-definition map, with RichText set to
                                                 // "false". The same dictionary is reused for both
                                                 // and cleared at the end.
                                                 Dictionary<string, string> fieldDefs = new Dictionary<string, string>();
                                                 fieldDefs["RichText"] = "false";
                                                 ListHelper.CheckColumnDefinition(list, List.DynamicFilterConfiguration, SPFieldType.Note,
                                                                                  fieldDefs, false);

                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownGroupBy, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownFunction, SPFieldType.Integer, false, 0);
                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownSort, SPFieldType.Text, false);
                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownSortAxis, SPFieldType.Integer, false);
                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownGroupDatesBy, SPFieldType.Integer, false, 0);
                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownLocation, SPFieldType.Integer, false, 0);
                                                 ListHelper.CheckColumnDefinition(list, List.DrillDownChangeChartAtRuntime, SPFieldType.Boolean, false, false);

                                                 fieldDefs["RichText"] = "false";
                                                 ListHelper.CheckColumnDefinition(list, List.MultiLevelDrillDownConfig, SPFieldType.Note, fieldDefs, false);

                                                 fieldDefs.Clear();
                                             });
        }
        /// <summary>
        /// Same as Get(webPartId, false).
        /// </summary>
        public ChartConfiguration Get(string webPartId)
        {
            return Get(webPartId, false);
        }
        /// <summary>
        /// Returns the cached ChartConfiguration when one exists. Otherwise it returns null when
        /// the list is missing, or the result of mapping the first item whose WebPartId equals
        /// webPartId. The getXML flag is not read.
        /// </summary>
        public ChartConfiguration Get(string webPartId, bool getXML)
        {
            // Unsaved edits stored by Save take priority over the list, so a chart shows pending
            // changes before they reach SharePoint.
            var config = (ChartConfiguration)WebPartPropertyManager.GetChanges(webPartId, WebPartPropertyManager.ConfigurationType.ChartConfiguration);
            if (config != null)
            {
                // Both the cached path and the list path set IsFlashRender to true, whatever the
                // IsFlashRender column holds.
                config.IsFlashRender = true;
                return config;
            }
            if (!ListExists(ListTitle))
                return null;

            SPQuery query = CreateQuery(webPartId);

            // Builds Categories from the category columns. SortColumn falls back to
            // CategoriesColumnName when the sort column is null or empty. For example, a null sort
            // column with a ColumnName of "Region" gives a SortColumn of "Region".
            Func<SPListItem, Categories> convertSPListItemToCategories =
                item => new Categories
                                          {
                                              ColumnName = (string)item[List.CategoriesColumnName],
                                              Attributes = (string)item[List.CategoriesAttributes],
                                              Sort = (string)item[List.CategoriesSort],
                                              SortColumn = item[List.CategoriesSortColumn] == null ? (string)item[List.CategoriesColumnName] : (string.IsNullOrEmpty(item[List.CategoriesSortColumn].ToString()) ? (string)item[List.CategoriesColumnName] : item[List.CategoriesSortColumn].ToString()),
                                              DateDisplayFormat = new Func<string>(() =>
                                                  {
                                                      // GetSafeItemValue returns null for a string when
                                                      // the column is missing, and the item value may
                                                      // itself be null. Both cases give "dd/MM/yyyy".
                                                      var retValue = (string)GetSafeItemValue(item, List.CategoriesDateDisplayFormat, typeof(string)) ?? "dd/MM/yyyy";
                                                      return retValue;
                                                  })()
                                          };

            // Maps one list item to a ChartConfiguration. The constructor receives the item's
            // WebPartId, the data sets loaded by the item's ID and the Categories. The columns
            // that older lists may lack are then read with guards.
            Func<SPListItem, ChartConfiguration> converter = i =>
            {
                // The data set list depends on whether this web part has an item in the obsolete
                // "Chart Configuration" list. If it does, DataSetManager reads the "Data Set"
                // list; if not, it uses its default title. This adds an extra query per read.
                var retValue = new ChartConfiguration((string)i[List.WebPartId], HasChartConfiguration(webPartId, new string[] { List.ListObsoleteTitle }) ? new DataSetManager(UseAdminCrendentials, "Data Set").GetDateSets(i.ID) : new DataSetManager(UseAdminCrendentials).GetDateSets(i.ID), convertSPListItemToCategories(i))
                                       {
                                             // These columns are cast directly, so they must exist
                                             // and hold values of the cast types. Height, Width
                                             // and Type are Integer columns, with Type cast to
                                             // ChartType.
                                             Height = (int)i[List.Height],
                                             Width = (int)i[List.Width],
                                             Type = (ChartType)i[List.Type],
                                             Settings = (string)i[List.Settings],
                                             ProviderName = (string)i[List.ProviderName],
                                             AllowAllFieldsForConnection = (string)i[List.AllowAllFieldsForConnection],
                                              Messages = (string)i[List.Messages],
                                              BatchMode = (bool)i[List.BatchMode],
                                              IsFlashRender = true
                                       };
                // Gives false when the column is missing or the value is null, instead of casting
                // a null.
                retValue.IsDynamicFilterEnabled = i.Fields.ContainsField(List.IsDynamicFilterEnabled) && (i[List.IsDynamicFilterEnabled] != null ? (bool)i[List.IsDynamicFilterEnabled] : false);
                // DynamicConfig gets the field-exists flag and the raw value, and returns an empty
                // configuration in the missing or empty cases.
                retValue.DynamicFilterConfiguration = DynamicConfig(i.Fields.ContainsField(List.DynamicFilterConfiguration), i[List.DynamicFilterConfiguration]);
                retValue.DrillDownChangeChartAtRuntime = i.Fields.ContainsField(List.DrillDownChangeChartAtRuntime) && (i[List.DrillDownChangeChartAtRuntime] != null ? (bool)i[List.DrillDownChangeChartAtRuntime] : false);
                // DrillDownSortAxis falls back to the enum's default (zero) value, both when the
                // column is missing and when it is null. A missing GroupDatesBy column gives the
                // default GroupDatesPart. A null DrillDownLocation becomes SameChart. A missing or
                // null MultiLevelDrillDownConfig becomes an empty string.
                retValue.DrillDown = new DrillDownInfo
                {
                    GroupBy = (string)i[List.DrillDownGroupBy],
                    Sort = (string)i[List.DrillDownSort],
                    DrillDownSortAxis = (DAL.Operations.DrillDownSortAxis)(GetSafeItemValue(i, List.DrillDownSortAxis, typeof(Weltetia.Charts.DAL.Operations.DrillDownSortAxis)) ?? Activator.CreateInstance(typeof(DAL.Operations.DrillDownSortAxis))),
                    Function = (int)i[List.DrillDownFunction],
                    GroupDatesBy = (Operations.GroupDatesPart)GetSafeItemValue(i, List.DrillDownGroupDatesBy, typeof(DAL.Operations.GroupDatesPart)),
                    DrillDownLocation = (GetSafeItemValue(i, List.DrillDownLocation, typeof(Weltetia.Charts.DAL.Operations.DrillDownLocation)) == null ? Operations.DrillDownLocation.SameChart : (Weltetia.Charts.DAL.Operations.DrillDownLocation)i[List.DrillDownLocation]),
                    MultiLevelDrillDownConfig = (GetSafeItemValue(i, List.MultiLevelDrillDownConfig, typeof(string)) == null ? string.Empty : (string)i[List.MultiLevelDrillDownConfig])
                };
                return retValue;
            };

            // ListHelper.Get runs the query on ListTitle inside a new SPObjects context and
            // applies the converter.
            ChartConfiguration ret = Get(query, converter);
            return ret;
        }

        

        /// <summary>
        /// Saves only to the WebPartPropertyManager change cache. Nothing is written to the
        /// SharePoint list here.
        /// </summary>
        public void Save(ChartConfiguration configuration)
        {
            if (string.IsNullOrEmpty(configuration.Settings))
            {
                // An empty Settings string becomes a minimal JSON chart object with null data, so
                // readers of Settings always get JSON.
                configuration.Settings = "{\"chart\":{\"data\":null}}";
            }
            WebPartPropertyManager.SaveChanges(configuration, WebPartPropertyManager.ConfigurationType.ChartConfiguration);
            

            
            // Provider settings are loaded and cached only once per web part: when a cached
            // ProviderConfiguration already exists, it is left as is.
            if ((ProviderConfiguration)WebPartPropertyManager.GetChanges(configuration.WebPartId, WebPartPropertyManager.ConfigurationType.ProviderConfiguration) == null)
            {
                // This needs a current HTTP request. A missing isDynamicFilter parameter becomes
                // an empty string before it is passed to ProviderConfigurationManager.Get.
                string isDynamicFilter = HttpContext.Current.Request["isDynamicFilter"];
                isDynamicFilter = isDynamicFilter == null ? "" : HttpContext.Current.Request["isDynamicFilter"];

                // The provider settings are loaded with useAdminCredentials true, and the web part
                // ID is passed both as the web part ID and as the second key.
                WebPartPropertyManager.SaveChanges(new ProviderConfigurationManager(true).Get(configuration.WebPartId, configuration.WebPartId, isDynamicFilter),
                                                   WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
            }
        }
        /// <summary>
        /// A single-row query matching WebPartId exactly. It is used by Get.
        /// </summary>
        private static SPQuery CreateQuery(string webPartId)
        {
            return new SPQuery
            {
                RowLimit = 1,
                Query = CAML.Where(CAML.Eq(CAML.FieldRef(List.WebPartId), CAML.Value(webPartId)))
            };
        }

        /// <summary>
        /// True when any of the given lists exists, has a WebPartId column, and holds at least one
        /// item whose WebPartId equals webPartId.
        /// </summary>
        public bool HasChartConfiguration(string webPartId, params string[] listTitles)
        {
            return HasConfiguration(webPartId, List.WebPartId, listTitles);
        }
        /// <summary>
        /// Returns a new empty DynamicFilterConfiguration when the column is missing, or when the
        /// value is null, empty or the text "null" in any letter case. Any other value is
        /// deserialized from JSON.
        /// </summary>
        private DynamicFilterConfiguration DynamicConfig(bool fieldExixt, object dynamicConfiguration)
        {
            if (!fieldExixt || dynamicConfiguration == null || string.IsNullOrEmpty(dynamicConfiguration.ToString()) || dynamicConfiguration.ToString().Equals("null", StringComparison.OrdinalIgnoreCase))
                return new DynamicFilterConfiguration();
            return JsonConvert.DeserializeObject<DynamicFilterConfiguration>(dynamicConfiguration.ToString());
        }
        /// <summary>
        /// Deletes the first item matching both keys of GetDefaultQuery, after deleting its data
        /// sets. It throws an ArgumentException with a localized message when the list is missing.
        /// </summary>
        public void DeleteChartConfiguration(string webPartId)
        {
            using (var SPObj = new SPObjects(UseAdminCrendentials))
            {
                // The caller's AllowUnsafeUpdates value is saved here so it can be restored on
                // every path out of this method, including the throw.
                var allowUnsafeUpdates = SPObj.Web.AllowUnsafeUpdates;
                if (SPObj.Web.Lists.Contains(ListTitle))
                {
                    SPList list = SPObj.Web.Lists[ListTitle];

                    // webPartId is passed as both arguments, so an item matches only when both its
                    // WebPartId and its Title equal the web part ID.
                    SPQuery query = GetDefaultQuery(webPartId, webPartId);
                    query.RowLimit = 1;
                    SPListItemCollection items = list.GetItems(query);
                    // When nothing matches, nothing is deleted and AllowUnsafeUpdates is never
                    // changed.
                    if (items.Count > 0)
                    {
                        // Remove DataSet before as it can't exist without ChartConfiguration
                        new DataSetManager(UseAdminCrendentials).DeleteItems(items[0].ID);

                        // Unsafe updates are turned on just before the item is deleted and reset
                        // after the if/else.
                        SPObj.Web.AllowUnsafeUpdates = true;

                        items[0].Delete();
                    }
                }
                else
                {
                    // Restored before throwing, so the web is not left with the flag changed.
                    SPObj.Web.AllowUnsafeUpdates = allowUnsafeUpdates;
                    throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), ListTitle));
                }

                SPObj.Web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }
        /// <summary>
        /// Builds a single-row CAML And of WebPartId equal to webPartId and the built-in Title
        /// field equal to providerName.
        /// </summary>
        private static SPQuery GetDefaultQuery(string webPartId, string providerName)
        {
            SPQuery query = new SPQuery()
            {
                RowLimit = 1,
                Query = CAML.Where(CAML.And(CAML.Eq(CAML.FieldRef(List.WebPartId), CAML.Value(webPartId)), CAML.Eq(CAML.FieldRef("Title"), CAML.Value(providerName))))
            };
            return query;
        }

    }
}
