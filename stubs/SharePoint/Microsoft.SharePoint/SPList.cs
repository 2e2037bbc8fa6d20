// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Lists of a web. A list keeps its items as rows of field values by internal name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        InvalidType = -1,
        NoListTemplate = 0,
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Links = 103,
        Announcements = 104,
        Contacts = 105,
        Events = 106,
        Tasks = 107,
        DiscussionBoard = 108,
        PictureLibrary = 109,
        DataSources = 110,
        WebPartCatalog = 113,
        WorkflowHistory = 140,
        GanttTasks = 150
    }

    public enum SPBaseType
    {
        UnspecifiedBaseType = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        Unused = 2,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5
    }

    public abstract class SPBaseCollection : IEnumerable
    {
        public abstract int Count { get; }

        public abstract IEnumerator GetEnumerator();
    }

    public class SPListCollection : SPBaseCollection
    {
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            Web = web;
        }

        public SPWeb Web { get; private set; }

        public override int Count
        {
            get { return lists.Count; }
        }

        public SPList this[int index]
        {
            get { return lists[index]; }
        }

        /// <summary>The list with this title; an ArgumentException when there is none.</summary>
        public SPList this[string title]
        {
            get
            {
                SPList list = TryGetList(title);
                if (list == null)
                    throw new ArgumentException(string.Format("List '{0}' does not exist at site with URL '{1}'.", title, Web.Url));
                return list;
            }
        }

        public SPList this[Guid id]
        {
            get { return GetList(id, false); }
        }

        public SPList TryGetList(string title)
        {
            return lists.Find(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The fetchMetadata argument is ignored in this stub.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata)
        {
            SPList list = lists.Find(l => l.ID == id);
            if (list == null)
                throw new SPException(string.Format("The list with the id {0} does not exist.", id));
            return list;
        }

        /// <summary>Creates a list with the default fields and view of its template and returns its id.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (string.IsNullOrEmpty(title))
                throw new ArgumentException("A list needs a title.", "title");
            if (TryGetList(title) != null)
                throw new SPException(string.Format("A list, survey, discussion board, or document library with the specified title already exists in this Web site: {0}.", title));
            string folder = IsLibrary(templateType) ? UrlName(title) : "Lists/" + UrlName(title);
            SPList list = new SPList(Web, title, description, templateType, SPUrl.Combine(Web.ServerRelativeUrl, folder));
            lists.Add(list);
            return list.ID;
        }

        public void Delete(Guid id)
        {
            GetList(id, false).Delete();
        }

        public override IEnumerator GetEnumerator()
        {
            return lists.ToList().GetEnumerator();
        }

        internal void AddCatalog(string title, string folder, SPListTemplateType templateType)
        {
            lists.Add(new SPList(Web, title, string.Empty, templateType, SPUrl.Combine(Web.ServerRelativeUrl, folder)));
        }

        internal void Remove(SPList list)
        {
            lists.Remove(list);
        }

        internal static bool IsLibrary(SPListTemplateType templateType)
        {
            return templateType == SPListTemplateType.DocumentLibrary || templateType == SPListTemplateType.PictureLibrary
                || templateType == SPListTemplateType.WebPartCatalog;
        }

        private static string UrlName(string title)
        {
            StringBuilder name = new StringBuilder();
            foreach (char c in title)
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                    name.Append(c);
            return name.Length == 0 ? "List" : name.ToString();
        }
    }

    public class SPList
    {
        // Committed rows: internal field name -> value. Each SPListItem works on a copy.
        private readonly List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        private int nextId = 1;
        private readonly SPFieldCollection fields;
        private readonly SPViewCollection views;
        private readonly SPContentTypeCollection contentTypes;
        private readonly SPWorkflowAssociationCollection workflowAssociations = new SPWorkflowAssociationCollection();
        private readonly SPRoleAssignmentCollection roleAssignments = new SPRoleAssignmentCollection();
        private readonly string rootFolderUrl;

        internal SPList(SPWeb web, string title, string description, SPListTemplateType templateType, string rootFolderUrl)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            BaseTemplate = templateType;
            Created = DateTime.Now;
            this.rootFolderUrl = rootFolderUrl;
            contentTypes = new SPContentTypeCollection(web);
            fields = new SPFieldCollection(this);
            fields.AddBuiltIn("ID", "ID", SPFieldType.Counter, SPBuiltInFieldId.ID);
            fields.AddBuiltIn("Title", "Title", SPFieldType.Text, SPBuiltInFieldId.Title);
            fields.AddBuiltIn("LinkTitle", "Title", SPFieldType.Computed, SPBuiltInFieldId.LinkTitle);
            fields.AddBuiltIn("LinkTitleNoMenu", "Title", SPFieldType.Computed, SPBuiltInFieldId.LinkTitleNoMenu);
            fields.AddBuiltIn("Created", "Created", SPFieldType.DateTime, SPBuiltInFieldId.Created);
            fields.AddBuiltIn("Modified", "Modified", SPFieldType.DateTime, SPBuiltInFieldId.Modified);
            fields.AddBuiltIn("Author", "Created By", SPFieldType.User, SPBuiltInFieldId.Author);
            fields.AddBuiltIn("Editor", "Modified By", SPFieldType.User, SPBuiltInFieldId.Editor);
            if (IsLibrary)
            {
                fields.AddBuiltIn("FileLeafRef", "Name", SPFieldType.File, SPBuiltInFieldId.FileLeafRef);
                fields.AddBuiltIn("FileRef", "URL Path", SPFieldType.Lookup, SPBuiltInFieldId.FileRef);
            }
            views = new SPViewCollection(this);
            views.Add("All Items", new[] { IsLibrary ? "FileLeafRef" : "Title" }, string.Empty, 30, true);
            EnableAttachments = !IsLibrary;
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool Hidden { get; set; }

        public bool OnQuickLaunch { get; set; }

        public DateTime Created { get; private set; }

        public SPListTemplateType BaseTemplate { get; private set; }

        public SPBaseType BaseType
        {
            get { return IsLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList; }
        }

        /// <summary>True for an external list (its items come from a BDC entity).</summary>
        public bool HasExternalDataSource { get; set; }

        public bool EnableAttachments { get; set; }

        /// <summary>What anonymous users may do in the list (nothing unless set).</summary>
        public SPBasePermissions AnonymousPermMask64 { get; set; }

        public SPWeb ParentWeb { get; private set; }

        public bool EnableMinorVersions { get; set; }

        public bool EnableModeration { get; set; }

        public bool EnableVersioning { get; set; }

        public bool ForceCheckout { get; set; }

        public Guid DefaultContentApprovalWorkflowId { get; set; }

        public SPFieldCollection Fields
        {
            get { return fields; }
        }

        public SPViewCollection Views
        {
            get { return views; }
        }

        public SPView DefaultView
        {
            get { return views.Cast<SPView>().FirstOrDefault(v => v.DefaultView); }
        }

        public string DefaultViewUrl
        {
            get { return DefaultView == null ? RootFolder.ServerRelativeUrl : DefaultView.ServerRelativeUrl; }
        }

        /// <summary>The server-relative URL of the list's edit form.</summary>
        public string DefaultEditFormUrl
        {
            get { return SPUrl.Combine(rootFolderUrl, IsLibrary ? "Forms/EditForm.aspx" : "EditForm.aspx"); }
        }

        public SPFolder RootFolder
        {
            get { return new SPFolder(ParentWeb, rootFolderUrl); }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return contentTypes; }
        }

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return workflowAssociations; }
        }

        public int ItemCount
        {
            get { return rows.Count; }
        }

        /// <summary>All items of the list, each a working copy of its row.</summary>
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, rows.Select(r => new SPListItem(this, r)).ToList()); }
        }

        /// <summary>The folder items of the list (rows whose FSObjType is 1).</summary>
        public SPListItemCollection Folders
        {
            get { return new SPListItemCollection(this, rows.Where(r => r.ContainsKey("FSObjType") && Convert.ToInt32(r["FSObjType"]) == 1).Select(r => new SPListItem(this, r)).ToList()); }
        }

        /// <summary>The items a query selects (see SPQueryEvaluator).</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            List<SPListItem> all = rows.Select(r => new SPListItem(this, r)).ToList();
            if (query == null)
                return new SPListItemCollection(this, all);
            SPListItemCollectionPosition next;
            List<SPListItem> page = SPQueryEvaluator.Evaluate(this, query, all, out next).ToList();
            return new SPListItemCollection(this, page) { ViewFields = query.ViewFields, ListItemCollectionPosition = next };
        }

        public SPListItem GetItemById(int id)
        {
            Dictionary<string, object> row = FindRow(id);
            if (row == null)
                throw new ArgumentException(string.Format("Item does not exist. The item with the id {0} is not in the list {1}.", id, Title));
            return new SPListItem(this, row);
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            Dictionary<string, object> row = rows.Find(r => uniqueId.Equals(r[SPListItem.UniqueIdKey]));
            if (row == null)
                throw new ArgumentException(string.Format("Item does not exist. The item {0} is not in the list {1}.", uniqueId, Title));
            return new SPListItem(this, row);
        }

        /// <summary>
        /// In this stub, property changes on the list take effect as soon as they are set, and
        /// Update saves nothing. It only rejects a title that another list of the web already uses.
        /// SharePoint commits the list's changes here.
        /// </summary>
        public void Update()
        {
            if (ParentWeb.Lists.Cast<SPList>().Any(l => l != this && string.Equals(l.Title, Title, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A list with the title {0} already exists.", Title));
        }

        public void Delete()
        {
            foreach (SPListItem item in Items)
                item.Delete();
            ParentWeb.Lists.Remove(this);
        }

        /// <summary>
        /// This checks the web's permissions even after BreakRoleInheritance has been called.
        /// SharePoint checks the list's own permissions once the list has unique role assignments.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            return ParentWeb.DoesUserHavePermissions(permissions);
        }

        /// <summary>True once the list no longer takes its permissions from its web.</summary>
        public bool HasUniqueRoleAssignments { get; private set; }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return roleAssignments; }
        }

        /// <summary>The list takes its own permissions; the web keeps no role assignments here, so there are none to copy.</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            HasUniqueRoleAssignments = true;
        }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
        {
            return SPPermissionCheck.Has(user, permissions);
        }

        /// <summary>
        /// As with DoesUserHavePermissions above, this stub checks the web's permissions, not the
        /// list's own ones after inheritance is broken.
        /// </summary>
        public void CheckPermissions(SPBasePermissions permissions)
        {
            ParentWeb.CheckPermissions(permissions);
        }

        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation association)
        {
            workflowAssociations.Add(association);
            return association;
        }

        public void UpdateWorkflowAssociation(SPWorkflowAssociation association)
        {
            workflowAssociations.Replace(association);
        }

        public override string ToString()
        {
            return Title;
        }

        internal bool IsLibrary
        {
            get { return SPListCollection.IsLibrary(BaseTemplate); }
        }

        internal Dictionary<string, object> FindRow(int id)
        {
            return rows.Find(r => r.ContainsKey("ID") && (int)r["ID"] == id);
        }

        // Stores an item's values: a new row gets the next ID, an existing one is overwritten.
        internal Dictionary<string, object> Commit(Dictionary<string, object> values)
        {
            object id;
            Dictionary<string, object> row = values.TryGetValue("ID", out id) && id != null ? FindRow((int)id) : null;
            if (row == null)
            {
                values["ID"] = nextId++;
                row = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                rows.Add(row);
            }
            else
            {
                row.Clear();
                foreach (KeyValuePair<string, object> value in values)
                    row[value.Key] = value.Value;
            }
            return row;
        }

        internal void RemoveRow(int id)
        {
            rows.RemoveAll(r => r.ContainsKey("ID") && (int)r["ID"] == id);
        }
    }

    /// <summary>The users given rights on a list of its own.</summary>
    public class SPRoleAssignmentCollection
    {
        /// <summary>
        /// No member of this stub adds to this list, so Count stays 0 and Remove always throws
        /// ArgumentOutOfRangeException. SharePoint's collection holds the role assignments of the
        /// list.
        /// </summary>
        private readonly List<SPUser> members = new List<SPUser>();

        public int Count
        {
            get { return members.Count; }
        }

        public void Remove(int index)
        {
            members.RemoveAt(index);
        }
    }

    public abstract class SPItem
    {
        public abstract int ID { get; }
    }

    public class SPListItem : SPItem
    {
        internal const string UniqueIdKey = "UniqueId";

        private readonly Dictionary<string, object> values;

        internal SPListItem(SPList list, Dictionary<string, object> row)
        {
            ParentList = list;
            values = new Dictionary<string, object>(row ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
            if (!values.ContainsKey(UniqueIdKey))
                values[UniqueIdKey] = Guid.NewGuid();
        }

        public SPList ParentList { get; private set; }

        public SPWeb Web
        {
            get { return ParentList.ParentWeb; }
        }

        public SPFieldCollection Fields
        {
            get { return ParentList.Fields; }
        }

        /// <summary>The item's values by internal field name: the row a query filters.</summary>
        public IDictionary<string, object> Values
        {
            get { return values; }
        }

        public override int ID
        {
            get
            {
                object id;
                return values.TryGetValue("ID", out id) && id != null ? (int)id : 0;
            }
        }

        public Guid UniqueId
        {
            get { return (Guid)values[UniqueIdKey]; }
        }

        public string Title
        {
            get { return this["Title"] as string; }
        }

        public string Name
        {
            get { return ParentList.IsLibrary ? this["FileLeafRef"] as string : Title; }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        public string Url
        {
            get
            {
                string root = ParentList.RootFolder.ServerRelativeUrl;
                string path = ParentList.IsLibrary ? SPUrl.Combine(root, Name ?? string.Empty) : SPUrl.Combine(root, ID + "_.000");
                return path.Substring(ParentList.ParentWeb.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/');
            }
        }

        /// <summary>The document of a library item; null for a list item.</summary>
        public SPFile File
        {
            get
            {
                string name = ParentList.IsLibrary ? this["FileLeafRef"] as string : null;
                return name == null ? null : new SPFile(Web, SPUrl.Combine(ParentList.RootFolder.ServerRelativeUrl, name));
            }
        }

        public object this[string fieldName]
        {
            get { return Get(Fields.GetField(fieldName)); }
            set { Set(Fields.GetField(fieldName), value); }
        }

        public object this[Guid fieldId]
        {
            get { return Get(Fields[fieldId]); }
            set { Set(Fields[fieldId], value); }
        }

        public object this[int index]
        {
            get { return Get(Fields[index]); }
            set { Set(Fields[index], value); }
        }

        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection(this); }
        }

        /// <summary>
        /// The value as text: a lookup or user by its shown value (FileRef holds its URL alone), a
        /// date by the web's culture.
        /// </summary>
        public string GetFormattedValue(string fieldName)
        {
            SPField field = Fields.GetField(fieldName);
            object value = Get(field);
            if (value == null)
                return string.Empty;
            if ((field.Type == SPFieldType.Lookup && field.Id != SPBuiltInFieldId.FileRef) || field.Type == SPFieldType.User)
                return new SPFieldLookupValue(value.ToString()).LookupValue;
            return Convert.ToString(value, Web.Locale);
        }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
        {
            return SPPermissionCheck.Has(user, permissions);
        }

        public void Update()
        {
            Save(true);
        }

        public void SystemUpdate()
        {
            Save(false);
        }

        /// <summary>
        /// The argument is ignored because this stub keeps no item versions. SharePoint uses it to
        /// decide whether the item's version goes up.
        /// </summary>
        public void SystemUpdate(bool incrementListItemVersion)
        {
            Save(false);
        }

        public void UpdateOverwriteVersion()
        {
            Save(false);
        }

        public void Delete()
        {
            if (ID == 0)
                throw new InvalidOperationException("The item has not been saved yet.");
            if (ParentList.IsLibrary && Name != null)
                Web.Files.Remove(SPUrl.Combine(ParentList.RootFolder.ServerRelativeUrl, Name));
            ParentList.RemoveRow(ID);
        }

        public override string ToString()
        {
            return Title ?? Name ?? ID.ToString();
        }

        private object Get(SPField field)
        {
            object value;
            return values.TryGetValue(field.ValueName, out value) ? value : null;
        }

        private void Set(SPField field, object value)
        {
            if (field.InternalName == "ID")
                throw new ArgumentException("The ID field is read-only.");
            values[field.InternalName] = field.Normalize(value);
        }

        private void Save(bool stamp)
        {
            DateTime now = DateTime.Now;
            SPUser user = Web.CurrentUser;
            string userValue = user == null ? null : new SPFieldLookupValue(user.ID, user.Name).ToString();
            bool isNew = ID == 0;
            if (isNew || stamp)
            {
                values["Modified"] = now;
                values["Editor"] = userValue;
            }
            if (isNew)
            {
                values["Created"] = now;
                values["Author"] = userValue;
            }
            Dictionary<string, object> row = ParentList.Commit(values);
            values["ID"] = row["ID"];
        }
    }

    public class SPListItemCollection : SPBaseCollection
    {
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            List = list;
            this.items = items;
        }

        public SPList List { get; private set; }

        public SPFieldCollection Fields
        {
            get { return List.Fields; }
        }

        /// <summary>Where the next page of the query starts; null after the last page.</summary>
        public SPListItemCollectionPosition ListItemCollectionPosition { get; internal set; }

        internal string ViewFields { get; set; }

        public override int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// The items as a table: ID and the query's view fields (all visible fields when it names
        /// none), typed by field type; lookups and users by their shown value, other kinds as text.
        /// </summary>
        public System.Data.DataTable GetDataTable()
        {
            List<SPField> shown = string.IsNullOrEmpty(ViewFields)
                ? Fields.Cast<SPField>().Where(f => !f.Hidden).ToList()
                : System.Xml.Linq.XElement.Parse("<ViewFields>" + ViewFields + "</ViewFields>").Elements("FieldRef")
                    .Select(e => Fields.GetField((string)e.Attribute("Name"))).ToList();
            shown.Insert(0, Fields.GetFieldByInternalName("ID"));
            System.Data.DataTable table = new System.Data.DataTable(List.Title);
            foreach (SPField field in shown.Distinct())
                table.Columns.Add(field.InternalName, field.TableType);
            foreach (SPListItem item in items)
            {
                System.Data.DataRow row = table.NewRow();
                foreach (SPField field in shown.Distinct())
                {
                    object value = item[field.InternalName];
                    row[field.InternalName] = value == null ? DBNull.Value : field.TableType == typeof(string) ? (object)item.GetFormattedValue(field.InternalName) : value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        public SPListItem this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>A new item of the list, stored by its Update().</summary>
        public SPListItem Add()
        {
            SPListItem item = new SPListItem(List, null);
            items.Add(item);
            return item;
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.Find(i => i.ID == id);
            if (item == null)
                throw new ArgumentException(string.Format("Item does not exist: {0}.", id));
            return item;
        }

        public void Delete(int index)
        {
            items[index].Delete();
            items.RemoveAt(index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class SPViewCollection : SPBaseCollection
    {
        private readonly List<SPView> views = new List<SPView>();
        private readonly SPList list;

        internal SPViewCollection(SPList list)
        {
            this.list = list;
        }

        public override int Count
        {
            get { return views.Count; }
        }

        public SPView this[int index]
        {
            get { return views[index]; }
        }

        public SPView this[Guid id]
        {
            get
            {
                SPView view = views.Find(v => v.ID == id);
                if (view == null)
                    throw new ArgumentException(string.Format("The view {0} does not exist.", id));
                return view;
            }
        }

        public SPView this[string title]
        {
            get
            {
                SPView view = views.Find(v => string.Equals(v.Title, title, StringComparison.OrdinalIgnoreCase));
                if (view == null)
                    throw new ArgumentException(string.Format("The view {0} does not exist.", title));
                return view;
            }
        }

        public SPView Add(string title, IEnumerable<string> viewFields, string query, uint rowLimit, bool makeDefault)
        {
            SPView view = new SPView(list, title, query, rowLimit);
            if (viewFields != null)
                foreach (string field in viewFields)
                    view.ViewFields.Add(field);
            if (makeDefault || views.Count == 0)
            {
                views.ForEach(v => v.DefaultView = false);
                view.DefaultView = true;
            }
            views.Add(view);
            return view;
        }

        public void Delete(Guid id)
        {
            views.Remove(this[id]);
        }

        public override IEnumerator GetEnumerator()
        {
            return views.GetEnumerator();
        }
    }

    public class SPView
    {
        internal SPView(SPList list, string title, string query, uint rowLimit)
        {
            ParentList = list;
            ID = Guid.NewGuid();
            Title = title;
            Query = query ?? string.Empty;
            RowLimit = rowLimit;
            Paged = true;
            ViewFields = new SPViewFieldCollection();
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public SPList ParentList { get; private set; }

        /// <summary>The CAML of the view (Where/OrderBy elements).</summary>
        public string Query { get; set; }

        public uint RowLimit { get; set; }

        /// <summary>Whether the view shows its items page by page (RowLimit at a time).</summary>
        public bool Paged { get; set; }

        /// <summary>The view's attributes as a View element.</summary>
        public string PropertiesXml
        {
            get
            {
                return new System.Xml.Linq.XElement("View", new System.Xml.Linq.XAttribute("Name", ID.ToString("B").ToUpperInvariant()),
                    new System.Xml.Linq.XAttribute("DisplayName", Title), new System.Xml.Linq.XAttribute("Url", ServerRelativeUrl),
                    new System.Xml.Linq.XAttribute("DefaultView", DefaultView ? "TRUE" : "FALSE")).ToString();
            }
        }

        /// <summary>The view as a View element: its attributes, Query, ViewFields and RowLimit.</summary>
        public string HtmlSchemaXml
        {
            get
            {
                System.Xml.Linq.XElement view = System.Xml.Linq.XElement.Parse(PropertiesXml);
                view.Add(System.Xml.Linq.XElement.Parse("<Query>" + Query + "</Query>"),
                    new System.Xml.Linq.XElement("ViewFields", ViewFields.ToStringCollection().Cast<string>().Select(f => new System.Xml.Linq.XElement("FieldRef", new System.Xml.Linq.XAttribute("Name", f)))),
                    new System.Xml.Linq.XElement("RowLimit", new System.Xml.Linq.XAttribute("Paged", Paged ? "TRUE" : "FALSE"), RowLimit));
                return view.ToString();
            }
        }

        public bool DefaultView { get; set; }

        public bool Hidden { get; set; }

        public SPViewFieldCollection ViewFields { get; private set; }

        /// <summary>
        /// The URL is built from the current title, so renaming a view changes its URL in this
        /// stub. In SharePoint a view keeps the URL it was created with.
        /// </summary>
        public string ServerRelativeUrl
        {
            get
            {
                string name = new string(Title.Where(char.IsLetterOrDigit).ToArray()) + ".aspx";
                return SPUrl.Combine(ParentList.RootFolder.ServerRelativeUrl, ParentList.IsLibrary ? "Forms/" + name : name);
            }
        }

        public string Url
        {
            get { return ServerRelativeUrl.Substring(ParentList.ParentWeb.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
        }

        /// <summary>
        /// In this stub, view changes take effect as soon as they are set. Update only looks up
        /// each view field name through the list's fields and stores nothing, whereas SharePoint
        /// saves the view here.
        /// </summary>
        public void Update()
        {
            foreach (string name in ViewFields.ToStringCollection())
                ParentList.Fields.GetField(name);
        }
    }

    /// <summary>The fields a view shows, by name.</summary>
    public class SPViewFieldCollection : IEnumerable
    {
        private readonly List<string> names = new List<string>();

        public int Count
        {
            get { return names.Count; }
        }

        public string this[int index]
        {
            get { return names[index]; }
        }

        public void Add(string fieldName)
        {
            if (!Exists(fieldName))
                names.Add(fieldName);
        }

        public void Add(SPField field)
        {
            Add(field.InternalName);
        }

        public bool Exists(string fieldName)
        {
            return names.Exists(n => string.Equals(n, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        public void Delete(string fieldName)
        {
            names.RemoveAll(n => string.Equals(n, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        public void DeleteAll()
        {
            names.Clear();
        }

        public System.Collections.Specialized.StringCollection ToStringCollection()
        {
            System.Collections.Specialized.StringCollection result = new System.Collections.Specialized.StringCollection();
            result.AddRange(names.ToArray());
            return result;
        }

        public IEnumerator GetEnumerator()
        {
            return names.GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The files attached to a list item, kept under Attachments/{item id}/ of the list.</summary>
    public class SPAttachmentCollection : IEnumerable
    {
        /// <summary>
        /// This stub can only count and enumerate attachments, which are files already stored under
        /// the item's attachment folder. SharePoint's collection also adds and deletes attachments.
        /// </summary>
        private readonly SPListItem item;

        internal SPAttachmentCollection(SPListItem item)
        {
            this.item = item;
        }

        public string UrlPrefix
        {
            get { return item.Web.Url + SPUrl.Combine(item.ParentList.RootFolder.ServerRelativeUrl, "Attachments/" + item.ID).Substring(item.Web.ServerRelativeUrl.TrimEnd('/').Length) + "/"; }
        }

        private string Folder
        {
            get { return SPUrl.Combine(item.ParentList.RootFolder.ServerRelativeUrl, "Attachments/" + item.ID); }
        }

        public int Count
        {
            get { return Names.Count; }
        }

        private List<string> Names
        {
            get { return item.Web.Files.Keys.Where(k => SPUrl.IsUnder(k, Folder) && k.Length > Folder.Length).Select(k => k.Substring(Folder.Length + 1)).ToList(); }
        }

        public IEnumerator GetEnumerator()
        {
            return Names.GetEnumerator();
        }
    }
}
