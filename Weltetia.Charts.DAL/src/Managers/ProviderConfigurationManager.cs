/*
 * Stores and loads the settings of a chart's data provider, one configuration per web part and
 * provider name. It draws on three places: pending web part property changes, browser cookies for
 * dynamic filters, and a hidden SharePoint list. Both Get overloads look at pending changes first
 * (or, for an anonymous user with a dynamic filter, a cookie). They fall back to the list only
 * when nothing is found, rebuilding a ProviderConfiguration from the item together with its filter
 * operations and aggregate cases from their own managers. Save goes the other way: it encrypts
 * connection, password, login and domain, then stores the object in a cookie when a dynamic filter
 * is set and in the pending changes otherwise, so Get must decrypt those four fields on the way
 * out. Dynamic filter operations travel in a separate encrypted cookie whose name comes from
 * GetDynamicFilterID, which Save and Get both call so they agree on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weltetia.Charts.DAL.Constants;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using Weltetia.Common.Utils.Extension;
using Weltetia.Charts.DAL.Helpers;
using Newtonsoft.Json;
using Dev.SharePoint.Utils.Extensions;
using CookieUtils = Weltetia.Charts.DAL.Helpers.CookieHelper;
using EncryptionHelper = Weltetia.Charts.DAL.Helpers.EncryptionHelper;

namespace Weltetia.Charts.DAL.Managers
{
    /// <summary>
    /// Data manager for the provider configuration list; the ListTitle set by the constructors
    /// decides which list the inherited helpers and the delete methods open.
    /// </summary>
    public class ProviderConfigurationManager : DataManager
    {
        /// <summary>
        /// Titles of the current and the older list, plus the internal column names. CreateList
        /// creates the columns under these names and Get reads items back with them, so renaming a
        /// constant changes both the column created and the column read.
        /// </summary>
        public static class List
        {
            #region Public strings
            public const string ListTitle = "WeltetiaCharts_ProviderConfiguration";
            /// <summary>
            /// Older list title; Get passes it to HasProviderConfiguration, and a match makes Get
            /// read filter operations and aggregate cases from the lists titled "Filter Operation"
            /// and "Aggregate Case".
            /// </summary>
            public const string ListObsoleteTitle = "Provider Configuration";

            public const string ListDescription = "Provider Configuration List";

            public const string Login = "Login";
            public const string Password = "Password";
            public const string Connection = "Connection";
            public const string WebPartId = "WebPartId";

            public const string ProviderType = "ProviderType";

            public const string Entity = "Entity";
            public const string View = "View";

            public const string SQLView = "SQLView";
            
            public const string FolderPath = "FolderPath";
            public const string IsFolderRecursiveFetch = "IsFolderRecursiveFetch";

            /// <summary>
            /// The constant name and the column name differ: the column itself is called
            /// IsWinAuthentication, and Get maps it to Winauthentication with "False" when the
            /// column is missing.
            /// </summary>
            public const string WindowsAuthentication = "IsWinAuthentication";

            public const string ViewFields = "ViewFields";

            public const string GroupByColumnName = "GroupByColumnName";
            public const string SplitByColumnName = "SplitByColumnName";
            public const string GroupDatesBy = "GroupDatesBy";
            public const string FilterGroupDateType = "FilterGroupDateType";
            public const string FilterGroupDateValue = "FilterGroupDateValue";
            public const string IsDynamicFilter = "IsDynamicFilter";

            public const string TopFilter = "TopFilter";

            public const string ConnectedWebPart = "ConnectedWebPart";
            public const string EntityScope = "EntityScope";
            public const string WebApplication = "WebApplication";
            public const string SiteCollection = "SiteCollection";
            public const string ListUrl = "ListUrl";
            public const string Web = "Web";

            public const string Query = "Query";
            public const string QueryVariables = "QueryVariables";
            /// <summary>
            /// Created as a multiline text column; Get treats only the exact text "True" as meaning
            /// the Connection, Login and Password columns hold encrypted values.
            /// </summary>
            public const string IsEncrypted = "IsEncrypted";
            #endregion

            #region Public Number Format properties
            /// <summary>
            /// Column holding NumberFormats as JSON; CreateList gives it a default with
            /// IsEuropeanFormat set to "0".
            /// </summary>
            public const string NumberFormats="NumberFormats";
            #endregion

        }
        private IEnumerable<Operation> filterOp;

        #region Constructors

        /// <summary>
        /// Uses the current list title; the flag goes to the base class and is read back as
        /// UseAdminCrendentials whenever child managers are created.
        /// </summary>
        public ProviderConfigurationManager(bool useAdminCredentials) : base(useAdminCredentials)
        {
            ListTitle = List.ListTitle;
        }

        /// <summary>
        /// Lets a caller point the manager at another list title; the base constructor receives it
        /// and nothing is overwritten here.
        /// </summary>
        public ProviderConfigurationManager(bool useAdminCredentials, string listTitle) : base(useAdminCredentials, listTitle)
        {
        }

        /// <summary>
        /// The parameterless base constructor chooses the credential mode; only the list title is
        /// set here.
        /// </summary>
        public ProviderConfigurationManager()
        {
            ListTitle = List.ListTitle;
        }

        #endregion

        #region Implemented properties

        public override string ListDescription
        {
            get
            {
                // Description handed to ListHelper.CreateList when the list is created.
                return List.ListDescription;
            }
        }

        #endregion

        #region Implemented public methods

        /// <summary>
        /// Creates all required columns in Provider Configuration list
        /// and return a list that fits all parameters.
        /// </summary>
        /// <param name="web">SPWeb web where list should be created.</param>
        /// <returns>A created list with all of the required columns.</returns>
        public override SPList CreateList(SPWeb web)
        {
            // Field settings with RichText "false", passed for the Connection, ListUrl and
            // FolderPath multiline columns so they take plain text values.
            var connectionConfiguration = new Dictionary<string, string> { { "RichText", "false" } };
            // Returns whatever ListHelper.CreateList returns; every column name in the lambda
            // comes from the List constants, the same keys Get uses to read an item.
            return ListHelper.CreateList(
                web, 
                ListTitle, 
                ListDescription, 
                (SPListTemplateType)100, 
                // Lambda that defines which columns should be created if they do not exists
                list =>
                    {
                        // Should be hidden
                        list.Hidden = true;
                        // WebPartId should be SPFieldType.Text
                        ListHelper.CheckColumnDefinition(list, List.WebPartId, SPFieldType.Text, true);
                        // Login and Password are plain text columns; Save encrypts credentials
                        // before storing them, and Get decides whether to decrypt by looking at
                        // IsEncrypted.
                        ListHelper.CheckColumnDefinition(list, List.Login, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.Password, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(
                            list,
                            List.Connection,
                            SPFieldType.Note,
                            connectionConfiguration);
                        // Stored as an integer; Get casts the stored value straight to the
                        // ProviderType enum.
                        ListHelper.CheckColumnDefinition(list, List.ProviderType, SPFieldType.Integer, true);
                        ListHelper.CheckColumnDefinition(list, List.Entity, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.View, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.SQLView, SPFieldType.Text);
                        // ViewFields is multiline text that Get turns into a list of strings with
                        // DeserializeListOfStrings.
                        ListHelper.CheckColumnDefinition(list, List.ViewFields, SPFieldType.Note);
                        ListHelper.CheckColumnDefinition(list, List.GroupByColumnName, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.SplitByColumnName, SPFieldType.Text);
                        // GroupDatesBy and FilterGroupDateType are integers with 0 as the last
                        // argument; Get reads them through GetSafeItemValue as GroupDatesPart
                        // values.
                        ListHelper.CheckColumnDefinition(
                            list, 
                            List.GroupDatesBy, 
                            SPFieldType.Integer,
                            false, 
                            0);
                        ListHelper.CheckColumnDefinition(
                            list, 
                            List.FilterGroupDateType, 
                            SPFieldType.Integer,
                            false,
                            0);
                        // FilterGroupDateValue is text but is given 0 as the last argument as
                        // well; Get reads it through GetSafeItemValue as a string.
                        ListHelper.CheckColumnDefinition(list, List.FilterGroupDateValue, SPFieldType.Text,false,0);
                        ListHelper.CheckColumnDefinition(list, List.Query, SPFieldType.Note);
                        ListHelper.CheckColumnDefinition(list, List.QueryVariables, SPFieldType.Note);
                        // IsEncrypted is a multiline text column whose string value Get compares
                        // with "True".
                        ListHelper.CheckColumnDefinition(list, List.IsEncrypted, SPFieldType.Note);
                        ListHelper.CheckColumnDefinition(list, List.WindowsAuthentication, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.IsDynamicFilter, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.TopFilter, SPFieldType.Text);

                        // The scope columns below are optional for Get: when a column is missing
                        // on an item's list, Get uses an empty string for it.
                        ListHelper.CheckColumnDefinition(list, List.ConnectedWebPart, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.EntityScope, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.WebApplication, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.Web, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.SiteCollection, SPFieldType.Text);
                        ListHelper.CheckColumnDefinition(list, List.ListUrl, SPFieldType.Note, connectionConfiguration);
                        ListHelper.CheckColumnDefinition(list, List.FolderPath, SPFieldType.Note, connectionConfiguration);
                        // Default text "false"; Get passes the stored string on as
                        // IsFolderRecursiveFetch without parsing it.
                        ListHelper.CheckColumnDefinition(list, List.IsFolderRecursiveFetch, SPFieldType.Text,false, "false");

                        // Default JSON for number formats; Get deserializes this column with
                        // Json.NET and falls back to a new NumberFormats when the column is
                        // missing or empty.
                        ListHelper.CheckColumnDefinition(list, List.NumberFormats, SPFieldType.Text, false, "{\"IsEuropeanFormat\":\"0\"}");
                    });
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Delete ProviderConfiguration from list, and configurations of its
        /// FilterOperations and AggregateCases
        /// </summary>
        /// <param name="webPartId">WebPartId that identifies ProviderConfiguration</param>
        public void DeleteProviderConfiguration(string webPartId)
        {
            // SPObjects is created with UseAdminCrendentials and disposed at the end of the using
            // block.
            using (var spObjects = new SPObjects(UseAdminCrendentials))
            {
                // The current AllowUnsafeUpdates value is captured so it can be put back on the
                // paths written below, including the throw for a missing list.
                var oldAllowUnsafeUpdates = spObjects.Web.AllowUnsafeUpdates;
                if (!spObjects.Web.Lists.Contains(ListTitle))
                {
                    spObjects.Web.AllowUnsafeUpdates = oldAllowUnsafeUpdates;
                    // The localized message is formatted with the list title that could not be
                    // found.
                    throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), ListTitle));
                }
                var list = spObjects.Web.Lists[ListTitle];
                // Both query arguments are webPartId, so this matches only an item whose WebPartId
                // column and Title both equal the web part id.
                var query = GetDefaultQuery(webPartId, webPartId);
                // GetDefaultQuery already limits the query to one row; at most one item is deleted
                // per call.
                query.RowLimit = 1;
                var searched = list.GetItems(query);
                if (searched.Count > 0)
                {
                    // The item's aggregate cases and filter operations are deleted by its ID
                    // first, while that ID can still be taken from searched[0].
                    new AggregateCaseManager(UseAdminCrendentials).DeleteItems(searched[0].ID);
                    new FilterOperationManager(UseAdminCrendentials).DeleteItems(searched[0].ID);
                    // Unsafe updates are switched on only around the item delete and set back to
                    // the captured value right after.
                    spObjects.Web.AllowUnsafeUpdates = true;
                    searched[0].Delete();
                }
                spObjects.Web.AllowUnsafeUpdates = oldAllowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Gets a ProviderConfiguration from list with specified webPartId and name.
        /// </summary>
        /// <param name="webPartId">WebPartId of a web part that is using 
        /// the ProviderConfiguration.</param>
        /// <param name="name">Name of the ProviderConfiguration</param>
        /// <returns>Null if not found, otherwise first occurrence.</returns>
        public ProviderConfiguration Get(string webPartId, string name)
        {
            //check if there are changes in providers, first use them because they are newer
            ProviderConfiguration configuration = (ProviderConfiguration)WebPartPropertyManager.GetChanges(webPartId,
                                                                             WebPartPropertyManager.ConfigurationType.ProviderConfiguration);

            // Pending changes hold the four credential fields as Save encrypted them, so they are
            // decrypted before returning; the list is not read in this case.
            if(configuration != null)
            {
                configuration.Connection = EncryptionHelper.Decrypt(configuration.Connection);
                configuration.Password = EncryptionHelper.Decrypt(configuration.Password);
                configuration.Login = EncryptionHelper.Decrypt(configuration.Login);
                configuration.Domain = EncryptionHelper.Decrypt(configuration.Domain);
                return configuration;
            }

            // Returns null when the list is absent, the same result as when no item matches.
            if (!ListExists(ListTitle))
            {
                return null;
            }

            // Mapping from the found list item to a ProviderConfiguration. The credential columns
            // are decrypted only when an IsEncrypted column exists and holds exactly "True";
            // otherwise they are taken as stored. Login and Domain both come from the Login
            // column: a stored "corp|user1" gives Login "user1" and Domain "corp".
            // HasProviderConfiguration with the older list title decides which lists supply filter
            // operations and aggregate cases. A missing or empty TopFilter leaves TopOperation
            // null.
            Func<SPListItem, ProviderConfiguration> itemToObject = i => new ProviderConfiguration(
                //WebPartId
                (string)i[List.WebPartId],
                //ViewFields
                ((string)i[List.ViewFields]).DeserializeListOfStrings(),
                //FilterOperations
                HasProviderConfiguration(webPartId, List.ListObsoleteTitle) ?
                new FilterOperationManager(UseAdminCrendentials, "Filter Operation").GetItems(i.ID) :
                new FilterOperationManager(UseAdminCrendentials).GetItems(i.ID),
                //GroupByOperation
                new GroupByOperation(
                    (string)i[List.GroupByColumnName],
                    (string)GetSafeItemValue(i, List.SplitByColumnName, typeof(string)),
                    (GroupDatesPart)GetSafeItemValue(i, List.GroupDatesBy, typeof(GroupDatesPart)),
                    (GroupDatesPart)GetSafeItemValue(i, List.FilterGroupDateType, typeof(GroupDatesPart)), 
                    (string)GetSafeItemValue(i, List.FilterGroupDateValue, typeof(string)),
                    //AggregateCaseManager
                    HasProviderConfiguration(webPartId, List.ListObsoleteTitle) ?
                    new AggregateCaseManager(UseAdminCrendentials, "Aggregate Case").GetItems(i.ID) :
                    new AggregateCaseManager(UseAdminCrendentials).GetItems(i.ID)
                )
                )
                {
                    //Connection
                    Connection = !i.Fields.ContainsField(List.IsEncrypted) ? (string)i[List.Connection] : (string)i[List.IsEncrypted] == "True" ? EncryptionHelper.Decrypt((string)i[List.Connection]) : (string)i[List.Connection],                    
                    //Login
                    Login = !i.Fields.ContainsField(List.IsEncrypted) ? GetUserName((string)i[List.Login]) : (string)i[List.IsEncrypted] == "True" ? GetUserName(EncryptionHelper.Decrypt((string)i[List.Login])) : GetUserName((string)i[List.Login]),
                    //Password
                    Password = !i.Fields.ContainsField(List.IsEncrypted) ? (string)i[List.Password] : (string)i[List.IsEncrypted] == "True" ? EncryptionHelper.Decrypt((string)i[List.Password]) : (string)i[List.Password],
                    //Domain
                    Domain = !i.Fields.ContainsField(List.IsEncrypted) ? GetDomainName((string)i[List.Login]) : (string)i[List.IsEncrypted] == "True" ? GetDomainName(EncryptionHelper.Decrypt((string)i[List.Login])) : GetDomainName((string)i[List.Login]),
                    //Entity
                    Entity = (string)i[List.Entity],
                    //View
                    View = (string)GetSafeItemValue(i, List.View, typeof(string)),
                    //SQL view text
                    SQLView = (string)i[List.SQLView],
                    FolderPath = (string) i[List.FolderPath],
                    IsFolderRecursiveFetch = (string) i[List.IsFolderRecursiveFetch],
                    //Type
                    Type = (ProviderType)i[List.ProviderType],
                    //Name
                    Name = i.Title,
                    //Query
                    Query = (string)i[List.Query],
                    //QueryVariables
                    QueryVariables = (string)GetSafeItemValue(i, List.QueryVariables, typeof(string)),
                    IsEncrypted = !i.Fields.ContainsField(List.IsEncrypted) ? "False" : (string)i[List.IsEncrypted],
                    Winauthentication = !i.Fields.ContainsField(List.WindowsAuthentication) ? "False" : (string)i[List.WindowsAuthentication],
                    ConnectedWebPart = !i.Fields.ContainsField(List.ConnectedWebPart) ? string.Empty : (string)i[List.ConnectedWebPart],
                    EntityScope = !i.Fields.ContainsField(List.EntityScope) ? string.Empty : (string)i[List.EntityScope],
                    WebApplication = !i.Fields.ContainsField(List.WebApplication) ? string.Empty : (string)i[List.WebApplication],
                    SiteCollection = !i.Fields.ContainsField(List.SiteCollection) ? string.Empty : (string)i[List.SiteCollection],
                    Web = !i.Fields.ContainsField(List.Web) ? string.Empty : (string)i[List.Web],
                    ListUrl = !i.Fields.ContainsField(List.ListUrl) ? string.Empty : (string)i[List.ListUrl],
                    TopOperation=!i.Fields.ContainsField(List.TopFilter)?null:(i[List.TopFilter] == null || string.IsNullOrEmpty(i[List.TopFilter].ToString())) ? null : ((string)i[List.TopFilter]).DeserializeObject<TopValueOperation>(),
                    Numbers = !i.Fields.ContainsField(List.NumberFormats) ? new NumberFormats() : (i[List.NumberFormats] == null || string.IsNullOrEmpty(i[List.NumberFormats].ToString())) ? new NumberFormats() : JsonConvert.DeserializeObject<NumberFormats>(i[List.NumberFormats].ToString())
                };
            // Matches WebPartId and a Title equal to name, limited to one row; Get(query,
            // itemToObject) applies the mapping to that row.
            var query = GetDefaultQuery(webPartId, name);
            return Get(query, itemToObject);
        }

        /// <summary>
        /// Gets the user name part of a stored login
        /// </summary>
        /// <param name="name">Login, optionally in the form domain|user</param>
        /// <returns>The part after '|' if present, otherwise the login as it is; null for an empty login</returns>
        private string GetUserName(string name)
        {
            // A null or empty login gives null, which then becomes the configuration's Login.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (name.IndexOf('|') !=-1)
            {
                // Only the second segment is kept: "corp|user1" gives "user1", and "a|b|c" gives
                // "b".
                return name.Split('|')[1];
            }
             // A login without a pipe is the user name as it stands.
             return name;   
        }
        
        /// <summary>
        /// Gets the domain part of a stored login
        /// </summary>
        /// <param name="name">Login, optionally in the form domain|user</param>
        ///<returns>The part before '|' if present, otherwise an empty string; null for an empty login</returns>
        private string GetDomainName(string name)
        {
            // A null or empty login gives null, which then becomes the configuration's Domain.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (name.IndexOf('|') != -1)
            {
                // Only the first segment is kept: "corp|user1" gives "corp".
                return name.Split('|')[0];
            }
            // A login without a pipe has no domain part; the empty string, unlike null, marks that
            // a login was present.
            return "";
        }

        /// <summary>
        /// Like Get(webPartId, name), but it also brings in dynamic filter operations.
        /// SPContext.Current must be set, because its Web is read first. For an anonymous user (no
        /// current SharePoint user) with a non-empty IsDynamicFilter, the configuration Save wrote
        /// to the WP_ProviderConfigration cookie is preferred over pending web part changes; every
        /// other caller reads pending changes only.
        /// </summary>
        public ProviderConfiguration Get(string webPartId, string name, string IsDynamicFilter)
        {
            // Captured by the lambda below, which fills it through the out argument of
            // FilterOperationManager.GetItems.
            IList<Operation> dynamicFilterOperations = null;
            ProviderConfiguration configuration = null;
            if (SPContext.Current.Web.CurrentUser == null && !string.IsNullOrEmpty(IsDynamicFilter))
            {
                if (CookieUtils.ContainsCookie("WP_ProviderConfigration" + webPartId))
                {
                    // The cookie value is decrypted and then parsed as JSON, the reverse of
                    // Encrypt(SerializeObject(...)) in Save.
                    configuration = JsonConvert.DeserializeObject<ProviderConfiguration>(EncryptionHelper.Decrypt(CookieUtils.GetValue("WP_ProviderConfigration" + webPartId)));
                }
                else
                {
                    // Without the cookie, an anonymous dynamic request falls back to the pending
                    // web part changes like any other caller.
                    configuration = (ProviderConfiguration)WebPartPropertyManager.GetChanges(webPartId,
                                                                     WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
                }

            }
            else
            {
                configuration = (ProviderConfiguration)WebPartPropertyManager.GetChanges(webPartId,
                                                                     WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
            }
            //check if there are changes in providers, first use them because they are newer
            
            if (configuration != null)
            {
                // GetDynamicFilterID also rewrites the DynUserID cookie each time it runs.
                var id = GetDynamicFilterID(webPartId);
                if (CookieUtils.ContainsCookie(id))
                {
                    // Dynamic operations are kept on their own property and also appended after
                    // the saved ones: two saved filter operations plus one from the cookie give
                    // three in FilterOperations.
                    dynamicFilterOperations = JsonConvert.DeserializeObject<IList<Operation>>(EncryptionHelper.Decrypt(CookieUtils.GetValue(id)));
                    configuration.DynamicFilterOperations = dynamicFilterOperations;
                    configuration.FilterOperations = configuration.FilterOperations.Concat(dynamicFilterOperations).ToList();
                }
                // The four credential fields are decrypted here as in the other Get, whether the
                // object came from the cookie or from pending changes, because Save encrypts them
                // in both cases.
                configuration.Connection = EncryptionHelper.Decrypt(configuration.Connection);
                configuration.Password = EncryptionHelper.Decrypt(configuration.Password);
                configuration.Login = EncryptionHelper.Decrypt(configuration.Login);
                configuration.Domain = EncryptionHelper.Decrypt(configuration.Domain);
                return configuration;
            }
            // This check uses the fixed title from List, not the instance's ListTitle.
            if (!ListExists(List.ListTitle))
            {
                return null;
            }

            // Same mapping as in the other Get, with two differences. Filter operations come from
            // the GetItems overload that takes IsDynamicFilter and returns the dynamic ones
            // through the out argument. A missing or empty TopFilter yields a new
            // TopValueOperation instead of null. DynamicFilterOperations in the initializer sees
            // the value set through that out argument, because C# evaluates the constructor
            // arguments before it runs the object initializer.
            Func<SPListItem, ProviderConfiguration> itemToObject = i => new ProviderConfiguration(
                //WebPartId
                (string)i[List.WebPartId],
                //ViewFields
                ((string)i[List.ViewFields]).DeserializeListOfStrings(),
                //FilterOperations
                HasProviderConfiguration(webPartId, List.ListObsoleteTitle) ?
                new FilterOperationManager(UseAdminCrendentials, "Filter Operation").GetItems(i.ID, IsDynamicFilter, out dynamicFilterOperations) :
                new FilterOperationManager(UseAdminCrendentials).GetItems(i.ID, IsDynamicFilter, out dynamicFilterOperations),
                //GroupByOperation
                new GroupByOperation(
                    (string)i[List.GroupByColumnName],
                    (string)GetSafeItemValue(i, List.SplitByColumnName, typeof(string)),
                    (GroupDatesPart)GetSafeItemValue(i, List.GroupDatesBy, typeof(GroupDatesPart)),
                    (GroupDatesPart)GetSafeItemValue(i, List.FilterGroupDateType, typeof(GroupDatesPart)), 
                    (string)GetSafeItemValue(i, List.FilterGroupDateValue, typeof(string)),
                    //AggregateCaseManager
                    HasProviderConfiguration(webPartId, List.ListObsoleteTitle) ?
                    new AggregateCaseManager(UseAdminCrendentials, "Aggregate Case").GetItems(i.ID) :
                    new AggregateCaseManager(UseAdminCrendentials).GetItems(i.ID)
                )
                )
                {
                    //Connection
                    Connection = !i.Fields.ContainsField(List.IsEncrypted) ? (string)i[List.Connection] : (string)i[List.IsEncrypted] == "True" ? EncryptionHelper.Decrypt((string)i[List.Connection]) : (string)i[List.Connection],                    
                    //Login
                    Login = !i.Fields.ContainsField(List.IsEncrypted) ? GetUserName((string)i[List.Login]) : (string)i[List.IsEncrypted] == "True" ? GetUserName(EncryptionHelper.Decrypt((string)i[List.Login])) : GetUserName((string)i[List.Login]),
                    //Password
                    Password = !i.Fields.ContainsField(List.IsEncrypted) ? (string)i[List.Password] : (string)i[List.IsEncrypted] == "True" ? EncryptionHelper.Decrypt((string)i[List.Password]) : (string)i[List.Password],
                    //Domain
                    Domain = !i.Fields.ContainsField(List.IsEncrypted) ? GetDomainName((string)i[List.Login]) : (string)i[List.IsEncrypted] == "True" ? GetDomainName(EncryptionHelper.Decrypt((string)i[List.Login])) : GetDomainName((string)i[List.Login]),
                    //Entity
                    Entity = (string)i[List.Entity],
                    //View
                    View = (string)GetSafeItemValue(i, List.View, typeof(string)),
                    //SQL view text
                    SQLView = (string)i[List.SQLView],
                    FolderPath = (string)i[List.FolderPath],
                    IsFolderRecursiveFetch = (string)i[List.IsFolderRecursiveFetch],
                    //Type
                    Type = (ProviderType)i[List.ProviderType],
                    //Name
                    Name = i.Title,
                    //Query
                    Query = (string)i[List.Query],
                    //QueryVariables
                    QueryVariables = (string)GetSafeItemValue(i, List.QueryVariables, typeof(string)),
                    IsEncrypted = !i.Fields.ContainsField(List.IsEncrypted) ? "False" : (string)i[List.IsEncrypted],
                    Winauthentication = !i.Fields.ContainsField(List.WindowsAuthentication) ? "False" : (string)i[List.WindowsAuthentication],
                    ConnectedWebPart = !i.Fields.ContainsField(List.ConnectedWebPart) ? string.Empty : (string)i[List.ConnectedWebPart],
                    EntityScope = !i.Fields.ContainsField(List.EntityScope) ? string.Empty : (string)i[List.EntityScope],
                    WebApplication = !i.Fields.ContainsField(List.WebApplication) ? string.Empty : (string)i[List.WebApplication],
                    SiteCollection = !i.Fields.ContainsField(List.SiteCollection) ? string.Empty : (string)i[List.SiteCollection],
                    Web = !i.Fields.ContainsField(List.Web) ? string.Empty : (string)i[List.Web],
                    ListUrl = !i.Fields.ContainsField(List.ListUrl) ? string.Empty : (string)i[List.ListUrl],
                    DynamicFilterOperations = dynamicFilterOperations,
                    TopOperation = !i.Fields.ContainsField(List.TopFilter) ? new TopValueOperation() : (i[List.TopFilter] == null || string.IsNullOrEmpty(i[List.TopFilter].ToString())) ? new TopValueOperation() : ((string)i[List.TopFilter]).DeserializeObject<TopValueOperation>(),
                    Numbers = !i.Fields.ContainsField(List.NumberFormats) ? new NumberFormats() : (i[List.NumberFormats] == null || string.IsNullOrEmpty(i[List.NumberFormats].ToString())) ? new NumberFormats() : JsonConvert.DeserializeObject<NumberFormats>(i[List.NumberFormats].ToString())

                };
            // Matches WebPartId and a Title equal to name, limited to one row, exactly as in the
            // other Get.
            var query = GetDefaultQuery(webPartId, name);
            return Get(query, itemToObject);
        }

        /// <summary>
        /// Builds the cookie name for the dynamic filter of a web part in the current chart session
        /// and remembers the session key in a cookie.
        /// </summary>
        /// <param name="webPartId">WebPartId of the web part.</param>
        /// <returns>Name of the dynamic filter cookie.</returns>
        private string GetDynamicFilterID(string webPartId)
        {
            // Combines the web part id with the chart session cookie: web part "wp1" and session
            // "s42" give "wp1-s42", and the method returns "DynamicFilter_wp1-s42".
            var id = webPartId + "-" + CookieUtils.GetValue("UniqueChartSessionId");
            // The combined id is stored in the DynUserID cookie on every call, so both Get and
            // Save refresh it.
            CookieUtils.CreateCookie("DynUserID", id);
            return "DynamicFilter_" + id;
        }

        /// <summary>
        /// Gets names of all ProviderConfigurations with specified webPartId
        /// </summary>
        /// <param name="webPartId">WebPartId of a web part connected 
        /// to the ProviderConfiguration.</param>
        /// <returns>A list with names of ProviderConfigurations.</returns>
        public IList<string> GetNames(string webPartId)
        {
            // Only pending web part changes are consulted, never the list, so the result holds
            // zero or one name.
            var configuration = (ProviderConfiguration)WebPartPropertyManager.GetChanges(webPartId,
                                                                             WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
            return configuration == null ? new List<string>() : new List<string> { configuration.Name };
        }

        /// <summary>
        /// Saves the ProviderConfiguration with encrypted credentials to the
        /// web part property changes, or to a cookie when a dynamic filter is set.
        /// </summary>
        /// <param name="configuration">ProviderConfiguration</param>
        public void Save(ProviderConfiguration configuration)
        {
            // Computed up front for both branches: a dynamic save writes the filter cookie under
            // this name, and a save without a dynamic filter removes it.
            var dynamicFilterID = GetDynamicFilterID(configuration.WebPartId);
            if (!string.IsNullOrEmpty(configuration.IsDynamicFilter))
            {
                ProviderConfiguration oldConfiguration = null;
                // The earlier configuration comes from the same source Get would use: the cookie
                // for an anonymous user when present, pending web part changes otherwise.
                if (SPContext.Current.Web.CurrentUser == null)
                {
                    if (CookieUtils.ContainsCookie("WP_ProviderConfigration" + configuration.WebPartId))
                    {
                        oldConfiguration = JsonConvert.DeserializeObject<ProviderConfiguration>(EncryptionHelper.Decrypt(CookieUtils.GetValue("WP_ProviderConfigration" + configuration.WebPartId)));
                    }
                    else
                    {
                        oldConfiguration = (ProviderConfiguration)WebPartPropertyManager.GetChanges(configuration.WebPartId,
                                                                         WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
                    }

                }
                else
                {
                    oldConfiguration = (ProviderConfiguration)WebPartPropertyManager.GetChanges(configuration.WebPartId,
                                                                         WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
                }

                // With no earlier configuration, nothing is written to the dynamic filter cookie
                // and the new filter operations stay on the configuration as given.
                if (oldConfiguration != null)
                {
                    // Keeps only the earlier operations that have no dynamic filter value; these
                    // become the stored filter operations.
                    IList<Operation> tempList = oldConfiguration.FilterOperations.Where(i => string.IsNullOrEmpty(i.IsDynamicFilter)).ToList();
                    // Tags each new filter operation with the configuration's dynamic filter value
                    // before they are serialized into the cookie.
                    configuration.FilterOperations.ToList().ForEach(i => i.IsDynamicFilter=configuration.IsDynamicFilter);
                    // The new operations are stored encrypted as JSON under the session-specific
                    // name; Get reads them back from there.
                    CookieUtils.CreateCookie(dynamicFilterID, EncryptionHelper.Encrypt(JsonConvert.SerializeObject(configuration.FilterOperations)));
                    // The configuration keeps only the earlier operations without a dynamic value.
                    configuration.FilterOperations = tempList;
                }
            }
            else
            {
                // Saving without a dynamic filter drops any dynamic filter cookie for this web
                // part and session.
                CookieUtils.RemoveCookie(dynamicFilterID);
            }
            // DynamicFilterOperations is emptied before storing, so dynamic operations persist
            // only in their cookie, and Get fills them in again from there.
            if (configuration.DynamicFilterOperations != null)
                configuration.DynamicFilterOperations.Clear();
            // The four credential fields are encrypted on the caller's object, so after Save it
            // holds encrypted values; Get decrypts exactly these four.
            configuration.Connection = EncryptionHelper.Encrypt(configuration.Connection);
            configuration.Password = EncryptionHelper.Encrypt(configuration.Password);
            configuration.Login = EncryptionHelper.Encrypt(configuration.Login);
            configuration.Domain = EncryptionHelper.Encrypt(configuration.Domain);
            // Dynamic saves go to a cookie keyed by web part id, which Get reads for anonymous
            // users; other saves go to pending web part property changes.
            if(!string.IsNullOrEmpty(configuration.IsDynamicFilter))
            {
                CookieUtils.CreateCookie("WP_ProviderConfigration" + configuration.WebPartId, EncryptionHelper.Encrypt(JsonConvert.SerializeObject(configuration)));
            }
            else
            {
                WebPartPropertyManager.SaveChanges(configuration, WebPartPropertyManager.ConfigurationType.ProviderConfiguration);
            }
        }

        #endregion
        #region Private methods

        /// <summary>
        /// For default query criteria to the list
        /// </summary>
        /// <param name="webPartId"></param>
        /// <param name="providerName"></param>
        /// <returns></returns>
        private static SPQuery GetDefaultQuery(string webPartId, string providerName)
        {
            // We should also search after title, since old (2.0.x) Chart Webparts
            // don't have ref to ProviderConfig webpart, so we need to check
            // title as well - example titleText="ProviderConfig1"
            return new SPQuery
            {
                Query = CAML.Where(
                            CAML.And(
                                CAML.Eq(
                                    CAML.FieldRef("WebPartId"), 
                                    CAML.Value(webPartId)
                                ),
                                CAML.Eq(
                                    CAML.FieldRef(SPBuiltInFieldId.Title.ToString()), 
                                    CAML.Value(providerName)
                                )
                            )
                        ), 
                RowLimit = 1
            };
        }

        /// <summary>
        /// Builds a one-row CAML query matching items whose WebPartId equals webPartId, whose Title
        /// also equals webPartId, and whose IsDynamicFilter column equals the given value.
        /// </summary>
        private static SPQuery GetDynamicFilterDefaultQuery(string webPartId, string providerName, string IsDynamicFilter)
        {
            // A CAML And takes exactly two conditions, so the Title and IsDynamicFilter test is
            // built first and nested inside the outer And.
            string dynamicFilterQuery = CAML.And(CAML.Eq(
                                    CAML.FieldRef(SPBuiltInFieldId.Title.ToString()),
                                    CAML.Value(webPartId)
                                ), CAML.Eq(CAML.FieldRef("IsDynamicFilter"), CAML.Value(IsDynamicFilter)));
            // The outer And adds the WebPartId test to the pair built above, so all three
            // conditions must hold.
            string query = CAML.And(
                                CAML.Eq(CAML.FieldRef("WebPartId"), CAML.Value(webPartId)), dynamicFilterQuery);
            return new SPQuery
            {
                Query = CAML.Where(query),
                RowLimit = 1
            };
        }
        /// <summary>
        /// Determines whether the specified web part has provider configuration.
        /// </summary>
        /// <param name="webPartId">WebPart ID to check.</param>
        /// <param name="listTitles">list titles to check in.</param>
        /// <returns>
        /// 	<c>true</c> if the specified web part has provider configuration; otherwise, <c>false</c>.
        /// </returns>
        public bool HasProviderConfiguration(string webPartId, params string[] listTitles)
        {
            // Passes the WebPartId column name and the list titles to the inherited
            // HasConfiguration; Get calls this with the older list title.
            return HasConfiguration(webPartId, List.WebPartId, listTitles);
        }

       
        /// <summary>
        /// Deletes the item found by WebPartId, Title and IsDynamicFilter, with the same
        /// AllowUnsafeUpdates handling as the one-argument overload.
        /// </summary>
        public void DeleteProviderConfiguration(string webPartId, string IsDynamicFilter)
        {
            using (var spObjects = new SPObjects(UseAdminCrendentials))
            {
                // The current AllowUnsafeUpdates value is captured so it can be put back after the
                // delete and before the throw for a missing list.
                var oldAllowUnsafeUpdates = spObjects.Web.AllowUnsafeUpdates;
                if (!spObjects.Web.Lists.Contains(ListTitle))
                {
                    spObjects.Web.AllowUnsafeUpdates = oldAllowUnsafeUpdates;
                    throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), ListTitle));
                }
                var list = spObjects.Web.Lists[ListTitle];

                // Both id arguments are webPartId, so the match also needs a Title equal to the
                // web part id.
                var query = GetDynamicFilterDefaultQuery(webPartId, webPartId,IsDynamicFilter);
                query.RowLimit = 1;
                var searched = list.GetItems(query);
                if (searched.Count > 0)
                {
                    // Aggregate cases of the found item are always deleted, whatever the dynamic
                    // filter value.
                    new AggregateCaseManager(UseAdminCrendentials).DeleteItems(searched[0].ID);
                    // With no dynamic filter value, DeleteItems removes the item's filter
                    // operations; otherwise DeleteFilterItems is given the value as well.
                    if(string.IsNullOrEmpty(IsDynamicFilter))
                        new FilterOperationManager(UseAdminCrendentials).DeleteItems(searched[0].ID);
                    else
                        new FilterOperationManager(UseAdminCrendentials).DeleteFilterItems(searched[0].ID, IsDynamicFilter);
                    // Unsafe updates are switched on only for the item delete and restored
                    // afterwards.
                    spObjects.Web.AllowUnsafeUpdates = true;
                    searched[0].Delete();
                }
                spObjects.Web.AllowUnsafeUpdates = oldAllowUnsafeUpdates;
            }
        }
        #endregion

    }
}
