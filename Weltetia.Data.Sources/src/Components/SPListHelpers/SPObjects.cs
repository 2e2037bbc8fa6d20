/*
 * Opens a SharePoint site and web for one configured list and reads that list's items for the
 * current user, either as a DataTable or as a raw item collection. Both constructors store the
 * configuration and call SetWebObjects, which opens spsite and spweb by ListLocation and records
 * in the configuration whether the list is a document library. Each read method releases the site
 * and web already held and opens them again, so these two fields are state that every call
 * replaces. GetDataTableForCurrentUser checks the user's permission, or the anonymous mask, and
 * then hands the list to GetDataTableFromList. That method pages through the query, turns
 * attachment and file-link cells into JSON holding HTML links, drops some columns, flattens
 * multi-value fields, and merges the pages into one table.
 */
using Weltetia.Common.Utils;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Dev.SharePoint.Utils.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Weltetia.Data.Sources.Components.SPListHelpers
{
    public class SPObjects : IDisposable
    {
        /// <summary>
        /// Shared with the caller, not copied: SetWebObjects writes IsLibrary back into this object
        /// on every construction.
        /// </summary>
        private SPListDataSourceConfiguration Configuration;

        /// <summary>
        /// Starts true and is set to false whenever the CurrentSite location is opened, even when
        /// fresh SPSite objects were created for it. Nothing in this class reads it, so callers
        /// must check it themselves.
        /// </summary>
        public bool DisposeRequired
        {
            get
            {
                return _DisposeRequired;
            }
            protected set
            {
                _DisposeRequired = value;
            }
        }

        /// <summary>
        /// Takes the folder path from the configuration. A null or empty ListIncludeSubFolders
        /// becomes the string "false".
        /// </summary>
        public SPObjects(SPListDataSourceConfiguration configuration)
        {
            Configuration = configuration;
            folderUrl = this.Configuration.ListFolderPath;
            getDataRecursive = String.IsNullOrEmpty(Configuration.ListIncludeSubFolders) ? "false" : Configuration.ListIncludeSubFolders;
            SetWebObjects();
        }

        /// <summary>
        /// Uses the caller's folder and recursion flag exactly as given, with no defaulting. A null
        /// flag replaces the field's initial "false".
        /// </summary>
        public SPObjects(SPListDataSourceConfiguration configuration, string _folderUrl, string _getDataRecursive)
        {
            Configuration = configuration;
            folderUrl = _folderUrl;
            getDataRecursive = _getDataRecursive;
            SetWebObjects();
        }

        /// <summary>
        /// Turns an empty site or subsite id into Guid.Empty, opens the web, and looks the list up
        /// in it to learn whether it is external or a document library.
        /// </summary>
        private void SetWebObjects()
        {
            Guid siteGuid = !String.IsNullOrEmpty(Configuration.ListSiteCollectionId) ? new Guid(Configuration.ListSiteCollectionId) : Guid.Empty;
            Guid webGuid = !String.IsNullOrEmpty(Configuration.ListSubSiteId) ? new Guid(Configuration.ListSubSiteId) : Guid.Empty;
            bool isExternal = false;
            bool isDocLibrary = false;

            // new Guid throws on a null or malformed ListId, before any site is opened.
            Guid listID = new Guid(Configuration.ListId);

            // Objects created inside RunWithElevatedPrivileges carry the application pool
            // account's rights, so the list lookup below can see lists the current user cannot.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // If ListLocation matched none of these cases, spweb would stay null and the Lists
                // lookup below would throw NullReferenceException.
                switch (this.Configuration.ListLocation)
                {
                    case SPListLocation.Url:
                        spsite = new SPSite(this.Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case SPListLocation.CurrentSite:
                        // This is a new SPSite opened by the context site's ID, separate from
                        // SPContext.Current.Site, even though DisposeRequired is cleared.
                        spsite = new SPSite(SPContext.Current.Site.ID);
                        spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                        DisposeRequired = false;
                        break;
                    case SPListLocation.DifferentSite:
                        spsite = new SPSite(siteGuid);
                        spweb = spsite.AllWebs[webGuid];
                        break;
                }
            });

            // When the list is not in this web, both flags stay false, so IsLibrary ends false and
            // no exception is raised.
            if (spweb.Lists.Contains(listID))
            {
                SPList configurationList = spweb.Lists[listID];
                isExternal = configurationList.IsExternalList();
                isDocLibrary = configurationList.IsDocumentLibrary();
            }

            // For external lists the elevated objects are disposed and opened again outside the
            // elevated delegate, so the new spsite and spweb carry the calling user's identity
            // rather than the pool account's.
            if (isExternal)
            {
                spweb.Dispose();
                spsite.Dispose();

                switch (this.Configuration.ListLocation)
                {
                    case SPListLocation.Url:
                        spsite = new SPSite(this.Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case SPListLocation.CurrentSite:
                        spsite = new SPSite(SPContext.Current.Site.ID);
                        spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                        DisposeRequired = false;
                        break;
                    case SPListLocation.DifferentSite:
                        spsite = new SPSite(siteGuid);
                        spweb = spsite.AllWebs[webGuid];
                        break;
                }
            }

            // IsLibrary is written on every construction and overwrites any earlier value in the
            // shared configuration.
            if (isDocLibrary)
            {
                Configuration.IsLibrary = true;
            }
            else
            {
                Configuration.IsLibrary = false;
            }
        }

        /// <summary>
        /// Passing 0 makes GetDataTableFromList use pages of 2000 rows. Passing null columns means
        /// no Title column is renamed.
        /// </summary>
        public DataTable GetListItemsForCurrentUser(Guid listID, SPQuery query)
        {
            return GetDataTableForCurrentUser(listID, query, 0, null);
        }

        /// <summary>
        /// Releases the site and web held so far and opens them again for the configured location.
        /// It returns the items of one GetItems call on the query, with no paging loop. The result
        /// is null when the user fails the permission check, or when the anonymous mask lacks
        /// ViewListItems.
        /// </summary>
        public SPListItemCollection GetDataTableForExternalList(Guid listID, SPQuery query, int TotalRecordsToRead)
        {
            TotalRecordsToRead = (TotalRecordsToRead == 0 || TotalRecordsToRead > 2000) ? 2000 : TotalRecordsToRead;
            spweb?.Dispose();
            spsite?.Dispose();

            SPListItemCollection SPItems = null;
            SPUserToken token = null;

            try
            {
                switch (this.Configuration.ListLocation)
                {
                    case SPListLocation.Url:
                        spsite = new SPSite(this.Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case SPListLocation.CurrentSite:
                        spsite = new SPSite(SPContext.Current.Site.ID);
                        spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                        DisposeRequired = false;
                        break;
                    case SPListLocation.DifferentSite:
                        Guid webGuid = !String.IsNullOrEmpty(Configuration.ListSubSiteId) ? new Guid(Configuration.ListSubSiteId) : Guid.Empty;
                        Guid siteGuid = !String.IsNullOrEmpty(Configuration.ListSiteCollectionId) ? new Guid(Configuration.ListSiteCollectionId) : Guid.Empty;
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            spsite = new SPSite(siteGuid);
                            spweb = spsite.AllWebs[webGuid];
                        });
                        break;
                }

                // The Guid indexer throws rather than returning null when the list is not in the
                // opened web.
                SPList sPList = spweb.Lists[listID];
                SPUser currentUser = SPContext.Current.Web.CurrentUser;

                // A signed-in user goes through the per-user path. Without one, the list's
                // anonymous permission mask decides.
                if (currentUser != null && currentUser.LoginName != null)
                {
                    // The lower-cased name remains in use if GetModifiedLoginName throws. If the
                    // SiteUsers lookup throws instead, the modified name is kept, and in both
                    // cases currentUser falls back to the context user.
                    var loginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();

                    try
                    {
                        loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, spsite.WebApplication.UseClaimsAuthentication);
                        currentUser = spweb.SiteUsers[loginName];
                    }
                    catch (Exception)
                    {
                        currentUser = SPContext.Current.Web.CurrentUser;
                    }

                    // For a different site, the user's token is read under elevation, then the
                    // site is reopened with SPSite(Guid, SPUserToken). From then on the list is
                    // read as that user, not as the pool account, and the list is looked up again
                    // in the new web.
                    if (this.Configuration.ListLocation == SPListLocation.DifferentSite)
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            // AllUsers throws if the login name is not among the target web's
                            // users. The outer catch then rethrows it to the caller.
                            token = spweb.AllUsers[loginName].UserToken;
                        });

                        spweb?.Dispose();
                        spsite?.Dispose();
                        Guid currentWebGuid = !String.IsNullOrEmpty(Configuration.ListSubSiteId) ? new Guid(Configuration.ListSubSiteId) : Guid.Empty;
                        Guid currentSiteGuid = !String.IsNullOrEmpty(Configuration.ListSiteCollectionId) ? new Guid(Configuration.ListSiteCollectionId) : Guid.Empty;
                        spsite = new SPSite(currentSiteGuid, token);
                        spweb = spsite.OpenWeb(currentWebGuid);
                        sPList = spweb.Lists[listID];
                    }

                    if (sPList.DoesUserHavePermissions(currentUser, SPBasePermissions.EmptyMask))
                    {
                        SPItems = sPList.GetItems(query);
                    }
                }
                else
                {

                    // ViewListItems must be present in the anonymous mask. Otherwise SPItems stays
                    // null and null is returned.
                    if ((sPList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
                    {
                        SPItems = sPList.GetItems(query);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return SPItems;
        }

        /// <summary>
        /// Saves SPSecurity.CatchAccessDeniedException and sets it to false, so that an
        /// access-denied error while opening or reading raises an exception here. The saved value
        /// is put back in the finally block. Returns null when the permission or anonymous-mask
        /// check fails.
        /// </summary>
        public DataTable GetDataTableForCurrentUser(Guid listID, SPQuery query, int TotalRecordsToRead, IList<DataColumn> Columns)
        {
            bool isCatchingAccessDenied = SPSecurity.CatchAccessDeniedException;
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            SPSecurity.CatchAccessDeniedException = false;

            // Objects that are SPContext's own belong to the request and are left undisposed; any
            // others from an earlier call are released. Both fields are then cleared before
            // reopening.
            if (spweb != SPContext.Current.Web) spweb?.Dispose();
            spweb = null;
            if (spsite != SPContext.Current.Site) spsite?.Dispose();
            spsite = null;

            SPUserToken token = null;
            DataTable dt = null;
            SPList sPList = null;

            try
            {
                switch (this.Configuration.ListLocation)
                {
                    case SPListLocation.Url:
                        spsite = new SPSite(this.Configuration.ListUrl);
                        spweb = spsite.OpenWeb();
                        break;
                    case SPListLocation.CurrentSite:
                        // Uses the request's own objects directly, with no new SPSite.
                        spsite = SPContext.Current.Site;
                        spweb = SPContext.Current.Web;
 
                        // An anonymous POST gets elevated copies of the context site and web
                        // instead. HttpContext.Current must be non-null on this path.
                        if (currentUser == null && HttpContext.Current.Request.HttpMethod == "POST")
                        {
                            SPSecurity.RunWithElevatedPrivileges(delegate ()
                            {
                                spsite = new SPSite(SPContext.Current.Site.ID);
                                spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                            });
                        }

                        DisposeRequired = false;
                        break;
                    case SPListLocation.DifferentSite:
                        Guid webGuid = !String.IsNullOrEmpty(Configuration.ListSubSiteId) ? new Guid(Configuration.ListSubSiteId) : Guid.Empty;
                        Guid siteGuid = !String.IsNullOrEmpty(Configuration.ListSiteCollectionId) ? new Guid(Configuration.ListSiteCollectionId) : Guid.Empty;
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            spsite = new SPSite(siteGuid);
                            spweb = spsite.AllWebs[webGuid];
                        });
                        break;
                }

                sPList = spweb.Lists[listID];

                if (currentUser != null && currentUser.LoginName != null)
                {
                    // Same login-name handling as in GetDataTableForExternalList: the lower-cased
                    // name is the fallback, and the context user is used if the lookup throws.
                    var loginName = SPContext.Current.Web.CurrentUser.LoginName.ToLower();

                    try
                    {
                        loginName = SharePointUtils.GetModifiedLoginName(SPContext.Current.Web.CurrentUser.LoginName, spsite.WebApplication.UseClaimsAuthentication);
                        currentUser = spweb.SiteUsers[loginName];
                    }
                    catch
                    {
                        currentUser = SPContext.Current.Web.CurrentUser;
                    }
                    finally
                    {
                        // The flag is restored here once the user lookup ends.
                        // GetDataTableFromList later toggles it again around each page, and the
                        // outer finally restores it once more.
                        SPSecurity.CatchAccessDeniedException = isCatchingAccessDenied;
                    }

                    if (this.Configuration.ListLocation == SPListLocation.DifferentSite)
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            token = spweb.AllUsers[loginName].UserToken;
                        });

                        spweb?.Dispose();
                        spsite?.Dispose();
                        Guid currentWebGuid = !String.IsNullOrEmpty(Configuration.ListSubSiteId) ? new Guid(Configuration.ListSubSiteId) : Guid.Empty;
                        Guid currentSiteGuid = !String.IsNullOrEmpty(Configuration.ListSiteCollectionId) ? new Guid(Configuration.ListSiteCollectionId) : Guid.Empty;
                        spsite = new SPSite(currentSiteGuid, token);
                        spweb = spsite.OpenWeb(currentWebGuid);
                        sPList = spweb.Lists[listID];
                    }

                    if (sPList.DoesUserHavePermissions(currentUser, SPBasePermissions.EmptyMask))
                    {
                        // dt stays null when this check fails, and the caller receives null rather
                        // than an empty table.
                        dt = GetDataTableFromList(sPList, query, TotalRecordsToRead, Columns, listID);
                    }
                }
                else
                {

                    if ((sPList.AnonymousPermMask64 & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
                    {
                        dt = GetDataTableFromList(sPList, query, TotalRecordsToRead, Columns, listID);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = isCatchingAccessDenied;
            }

            return dt;
        }

        /// <summary>
        /// Opens the site and web the same way as GetDataTableForCurrentUser, with no permission
        /// check. It leaves them in the fields for Dispose and returns the site user with that
        /// login name. The SPUserCollection indexer throws when no such user exists.
        /// </summary>
        public SPUser GetUserFromLoginName(string loginName)
        {
            bool isCatchingAccessDenied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            if (spweb != SPContext.Current.Web) spweb?.Dispose();
            spweb = null;
            if (spsite != SPContext.Current.Site) spsite?.Dispose();
            spsite = null;
            SPUser currentUser = SPContext.Current.Web.CurrentUser;

            switch (this.Configuration.ListLocation)
            {
                case SPListLocation.Url:
                    spsite = new SPSite(this.Configuration.ListUrl);
                    spweb = spsite.OpenWeb();
                    break;
                case SPListLocation.CurrentSite:
                    spsite = SPContext.Current.Site;
                    spweb = SPContext.Current.Web;

                    if (currentUser == null && HttpContext.Current.Request.HttpMethod == "POST")
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            spsite = new SPSite(SPContext.Current.Site.ID);
                            spweb = spsite.OpenWeb(SPContext.Current.Web.ID);
                        });
                    }

                    DisposeRequired = false;
                    break;
                case SPListLocation.DifferentSite:
                    Guid webGuid = !String.IsNullOrEmpty(Configuration.ListSubSiteId) ? new Guid(Configuration.ListSubSiteId) : Guid.Empty;
                    Guid siteGuid = !String.IsNullOrEmpty(Configuration.ListSiteCollectionId) ? new Guid(Configuration.ListSiteCollectionId) : Guid.Empty;
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        spsite = new SPSite(siteGuid);
                        spweb = spsite.AllWebs[webGuid];
                    });
                    break;
            }

            return spweb.SiteUsers[loginName];
        }

        /// <summary>
        /// Returns list.EnableAttachments.
        /// </summary>
        private bool IsAttachmentEnabled(SPList list)
        {
            bool isAttachmentEnabled = false;
            if (list.EnableAttachments)
            {
                isAttachmentEnabled = true;
            }
            return isAttachmentEnabled;
        }

        /// <summary>
        /// For each row, replaces LinkFileName with a JSON object. Its Name is the old LinkFileName
        /// value, and its Url is an anchor to the item's full URL with the encoded FileLeafRef as
        /// text. One objHT instance is reused across rows; this works because it is serialized
        /// before the next row changes it. Each row costs one GetItemById call, and a DBNull ID
        /// makes Convert.ToInt32 throw.
        /// </summary>
        private DataTable HTMLModifyLinkFileName(DataTable dt, SPList list)
        {
            HTMLEncodedAttachments objHT = new HTMLEncodedAttachments();
            string itemUrl = string.Empty;
            foreach (DataRow dr in dt.Rows)
            {
                itemUrl = GetFullURLofListItems(Convert.ToInt32(dr["ID"]), list);
                objHT.Name = Convert.ToString(dr["LinkFileName"]);
                objHT.Url = "<a class=\"ms-listlink ms-draggable weltetia-hyperlink\" href=\"" + HttpUtility.HtmlAttributeEncode(itemUrl) + "\" onmousedown=\"return VerifyHref(this,event,'1','','')\" onclick=\"return DispEx(this,event,'TRUE','FALSE','FALSE','','1','','','','','1','0','0','0x7fffffffffffffff')\"dragid=\"1\" draggable=\"true\">" + HttpUtility.HtmlEncode((dr["FileLeafRef"])?.ToString()) + "</a>";

                dr["LinkFileName"] = JsonConvert.SerializeObject(objHT);

            }

            return dt;
        }

        private string GetFullURLofListItems(int id, SPList list)
        {
            SPListItem item = list.GetItemById(id);
            string urlOfListItems = string.Empty;
            if (item != null)
            {
                urlOfListItems = Convert.ToString(list.ParentWeb.Url) + "/" + Convert.ToString(item.Url);
            }
            return urlOfListItems;
        }

        /// <summary>
        /// Collects the internal names of fields whose type string is "Note", the multi-line text
        /// type.
        /// </summary>
        private List<string> GetAllHTMLColumns(SPList List)
        {
            List<string> allHTMLColumns = new List<string>();
            foreach (SPField field in List.Fields)
            {
                if (field.TypeAsString.Equals("Note"))
                {
                    allHTMLColumns.Add(field.InternalName);
                }
            }
            return allHTMLColumns;
        }

        /// <summary>
        /// The query is changed in place: its RowLimit, its ViewAttributes when unset, and its
        /// ListItemCollectionPosition after each page. A caller reusing the same SPQuery sees these
        /// changes.
        /// </summary>
        private DataTable GetDataTableFromList(SPList list, SPQuery query, int TotalRecordsToRead, IList<DataColumn> Columns, Guid listID)
        {
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            // Page size example: a TotalRecordsToRead of 0 or 5000 becomes 2000, and 300 stays
            // 300.
            TotalRecordsToRead = (TotalRecordsToRead == 0 || TotalRecordsToRead > 2000) ? 2000 : TotalRecordsToRead;
            DataTable dt = null;
            uint rowLimit = Convert.ToUInt32(TotalRecordsToRead);
            bool isLimitedByQuery = false;
            // A smaller positive RowLimit on the query wins and stops paging after one page. For
            // example, RowLimit 100 with TotalRecordsToRead 300 reads only 100 rows.
            if (query != null && query.RowLimit > 0 && query.RowLimit < rowLimit)
            {
                rowLimit = query.RowLimit;
                isLimitedByQuery = true;
            }
            query.RowLimit = rowLimit;

            if (query.ViewAttributes == null)
            {
                // Scope="RecursiveAll" makes GetItems return items and folders from every
                // subfolder, but only when the caller set no view attributes.
                query.ViewAttributes = "Scope=\"RecursiveAll\"";
            }

            bool isExternal = list.IsExternalList();
            //Dictionary contents for columns belonging to Taxonomy, Lookup and Multichoice fields.
            var MultiValueColumns = SPListDataHelper.ProcessSPFields(list);

            //List contains ID's of Items within which if attachments exist (to support searching of attachments)
            List<int> IDsWithAttch = new List<int>();

            bool isAttachmentEnabled = IsAttachmentEnabled(list);

            // Without a query limit, the loop reads the whole list in pages of rowLimit. For
            // example, 750 items at 300 per page give pages of 300, 300 and 150, merged into one
            // table.
            do
            {

                // The flag is false while items and attachments are read, so an access-denied
                // error raises an exception. It is set back to true after each page's attachment
                // work, and the calling method restores its saved value.
                SPSecurity.CatchAccessDeniedException = false;
                DataTable table;
                SPListItemCollection SPItems = list.GetItems(query);
                table = SPItems.GetDataTable();

                if (table.Columns.Contains("Attachments"))
                {
                    if (isAttachmentEnabled)
                    {
                        DataColumn MultiValueColumn = new DataColumn("Attachment(s)", typeof(string));
                        table.Columns.Add(MultiValueColumn);

                        const string AttachLinkFormat = "<li><a class=\"weltetia-hyperlink\" onclick=\"DispDocItemExWithServerRedirect(this, event, 'FALSE', 'FALSE', 'FALSE', 'SharePoint.OpenDocuments.3', '1', '1{2}'); return false;\" href=\"{0}\" target=\"_blank\">{1}</a></li>";

                        for (int i = 0; i < table.Rows.Count; i++)
                        {
                            DataRow dr = table.Rows[i];
                            // GetDataTable stores cell values as strings, so only the string "1"
                            // marks an item with attachments.
                            if ("1".Equals(dr["Attachments"]))
                            {
                                List<HTMLEncodedAttachments> lstHT = new List<HTMLEncodedAttachments>();
                                // Row i and SPItems[i] are the same item because the table was
                                // built from this collection and no rows have been removed yet.
                                SPAttachmentCollection AttCol = SPItems[i].Attachments;
                                string attachmentPrefix = AttCol.UrlPrefix;
                                foreach (string attachment in AttCol)
                                {
                                    HTMLEncodedAttachments objHT = new HTMLEncodedAttachments();
                                    objHT.Name = attachment;
                                    string attachmentUrl = SPUrlUtility.CombineUrl(attachmentPrefix, attachment);
                                    // {0} is the attribute-encoded URL for href and {1} the
                                    // HTML-encoded file name. {2} is the URL escaped as a
                                    // JavaScript string and then attribute-encoded, because it
                                    // sits inside the onclick script.
                                    objHT.Url = string.Format(AttachLinkFormat,
                                        HttpUtility.HtmlAttributeEncode(attachmentUrl),
                                        HttpUtility.HtmlEncode(objHT.Name),
                                        HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(attachmentUrl)));
                                    lstHT.Add(objHT);
                                }
                                // The cell receives a JSON array of Name/Url pairs, one per
                                // attachment.
                                dr["Attachment(s)"] = JsonConvert.SerializeObject(lstHT);
                            }
                        }
                    }
                }
                else if (list.BaseType == SPBaseType.DocumentLibrary && table.Columns.Contains("LinkFileName"))
                {
                    // Runs only for document libraries whose table has LinkFileName and no
                    // Attachments column.
                    table = HTMLModifyLinkFileName(table, list);
                }
                SPSecurity.CatchAccessDeniedException = true;

                // Add multi-value columns.
                table = RemoveJunkColumns(table);

                // This must run after the attachment step, because RemoveJunkColumns drops the
                // Attachments column that step reads.
                ProcessMultiValueData(table, MultiValueColumns, SPItems);

                //Process columns like LookupMulti, lookupID, lookupValue etc.
                SPListDataHelper.ProcessCalculatedColumns(table, Columns);


                // The first page becomes the result and later pages are merged into it.
                // Merge(DataTable) adds any columns a later page has that dt lacks.
                if (dt == null)
                {
                    dt = table;
                }
                else
                {
                    dt.Merge(table);
                }
                // SharePoint returns a null position after the last page, which ends the loop.
                query.ListItemCollectionPosition = SPItems.ListItemCollectionPosition;
            } while (query.ListItemCollectionPosition != null && !isLimitedByQuery);

            // When the caller supplied a column named "Title", the result's Title column is
            // renamed to that column's Caption.
            if (dt.Columns["Title"] != null && Columns != null)
            {
                var titleColumns = Columns.Where(i => i.ColumnName == "Title").FirstOrDefault();
                if (titleColumns != null)
                {
                    dt.Columns["Title"].ColumnName = titleColumns.Caption;
                }
            }
            return dt;
        }
        /// <summary>
        /// Collects the IDs of items for which DoesUserHavePermissions, called with a null user,
        /// reports no ViewListItems right.
        /// </summary>
        private IList<int> StoreItemForAnonymousUser(SPListItemCollection collListItems)
        {
            IList<int> itemsList = new List<int>();
            foreach (SPListItem item in collListItems)
            {
                if (!item.DoesUserHavePermissions(null, SPBasePermissions.ViewListItems))
                {
                    itemsList.Add(((SPItem)item).ID);
                }
            }

            return itemsList;
        }

        /// <summary>
        /// MultiValueColumns must hold the keys "Taxonomy", "Lookup" and "MultiChoice", or the
        /// indexers throw KeyNotFoundException. RemoveAll changes the lists inside that dictionary,
        /// which is shared across pages, so a field missing from one page's table is also skipped
        /// on every later page.
        /// </summary>
        private void ProcessMultiValueData(DataTable Table, Dictionary<string, List<SPListDataHelper.FieldInfo>> MultiValueColumns, SPListItemCollection SPItems)
        {
            var TableColumns = Table.Columns.Cast<DataColumn>().Select((i) => i.ColumnName).ToList();
            var rows = Table.Rows;

            var taxonomyColumns = MultiValueColumns["Taxonomy"];
            var lookupColumns = MultiValueColumns["Lookup"];
            var multiChoiceColumns = MultiValueColumns["MultiChoice"];

            taxonomyColumns.RemoveAll(x => !TableColumns.Contains(x.ColumnName));
            lookupColumns.RemoveAll(x => !TableColumns.Contains(x.ColumnName));
            multiChoiceColumns.RemoveAll(x => !TableColumns.Contains(x.ColumnName));

            if (taxonomyColumns.Count == 0 && lookupColumns.Count == 0 && multiChoiceColumns.Count == 0)
            {
                return;
            }

            // ID is made the primary key only so Rows.Find can locate each item's row, and it is
            // cleared again at the end. IDs must be unique and non-null.
            Table.PrimaryKey = new DataColumn[] { Table.Columns["ID"] };

            foreach (SPListItem item in SPItems)
            {
                var row = Table.Rows.Find(((SPItem)item).ID);

                foreach (var TaxonomyField in taxonomyColumns)
                {
                    string TaxonomyValue = item.GetFormattedValue(TaxonomyField.ColumnName);
                    if (!string.IsNullOrEmpty(TaxonomyValue))
                    {
                        // Keeps the part before "|" in each ";"-separated entry. For example,
                        // "A|x;B|y" becomes "A, B".
                        TaxonomyValue = string.Join(", ", TaxonomyValue.Split(new char[] { ';' })
                        .Select((i) =>
                        {
                            return i.Split(new char[] { '|' })[0];
                        }).ToArray());

                        row[TaxonomyField.ColumnName] = TaxonomyValue;
                    }
                }

                foreach (var lookupField in lookupColumns)
                {
                    // Only multi-value lookups yield an SPFieldLookupValueCollection. For any
                    // other value the as-cast gives null and the cell is left unchanged. Values
                    // "Red" and "Blue" become "Red, Blue".
                    var val = item[lookupField.Id] as SPFieldLookupValueCollection;
                    if (val != null && val.Count > 0)
                    {
                        string Lookupvalue = string.Join(", ", val.Cast<SPFieldLookupValue>()
                        .Select((SPFieldLookupValue) =>
                        {
                            return SPFieldLookupValue.LookupValue;
                        }).ToArray());
                        row[lookupField.ColumnName] = Lookupvalue;
                    }
                }
                foreach (var multiChoiceField in multiChoiceColumns)
                {
                    var multiChoiceValue = item.GetFormattedValue(multiChoiceField.ColumnName);
                    // Splitting on ";#" and dropping empty parts turns ";#A;#B;#" into "A, B".
                    multiChoiceValue = string.Join(", ", multiChoiceValue.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
                    row[multiChoiceField.ColumnName] = multiChoiceValue;
                }
            }

            Table.PrimaryKey = null;
        }

        private DataTable RemoveJunkColumns(DataTable Table)
        {
            var JunkColumns = new string[]
            {
                "_UIVersionString", "Attachments", "DocIcon", "ItemChildCount", "FolderChildCount"
            };
            // The column names are copied to a list first, because removing columns while
            // enumerating Table.Columns would throw InvalidOperationException.
            foreach (string columnName in Table.Columns.Cast<DataColumn>().Select((i) => i.ColumnName).ToList())
            {
                if (JunkColumns.Contains(columnName))
                {
                    Table.Columns.Remove(columnName);
                }
            }
            return Table;
        }

        public string GetDataRecursive
        {
            get
            {
                return getDataRecursive;
            }
        }

        public string FolderUrl
        {
            get
            {
                return folderUrl;
            }
        }

        /// <summary>
        /// Returns whatever the most recent call opened. A later read method may dispose that
        /// object and replace it.
        /// </summary>
        public SPSite SPSite
        {
            get
            {
                return spsite;
            }
        }

        public SPWeb SPWeb
        {
            get
            {
                return spweb;
            }
        }
        private string folderUrl;

        /// <summary>
        /// Both constructors assign this field, so the initial "false" is always overwritten.
        /// </summary>
        private string getDataRecursive = "false";

        //This field provides whether need to dispose the Disposable object
        private bool _DisposeRequired = true;
        private SPSite spsite;
        private SPWeb spweb;

        /// <summary>
        /// Returns the item IDs of the list's folders.
        /// </summary>
        private List<int> GetFolderIds(SPList List)
        {
            var folders = List.Folders.OfType<SPListItem>().Select(i => i.ID).ToList();
            return folders;
        }

        /// <summary>
        /// Disposes and clears whichever site and web the last call left in the fields.
        /// </summary>
        public void Dispose()
        {
            this.spweb.Dispose();
            this.spsite.Dispose();
            this.spweb = null;
            this.spsite = null;
        }
        /// <summary>
        /// Collects the current web and all its descendant webs under elevation. The using blocks
        /// dispose the site and the current web when the delegate ends, which is before the list is
        /// returned.
        /// </summary>
        private static IEnumerable<SPWeb> GetAllWebs()
        {
            var result = new List<SPWeb>();
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                using (SPSite CurrentSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb CurrentWeb = CurrentSite.OpenWeb(SPContext.Current.Web.ID))
                    {
                        GetAllSubsites(result, CurrentWeb);
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Adds each web before its children, so the order is depth-first pre-order, for example
        /// root, A, A1, B.
        /// </summary>
        private static void GetAllSubsites(ICollection<SPWeb> webs, SPWeb currentWeb)
        {
            webs.Add(currentWeb);
            foreach (SPWeb childWeb in currentWeb.Webs)
                GetAllSubsites(webs, childWeb);
        }
    }
}
