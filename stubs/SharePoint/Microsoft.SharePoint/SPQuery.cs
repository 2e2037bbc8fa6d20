// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// A CAML query on a list and where its rows are selected.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public SPQuery()
        {
            Query = string.Empty;
            ViewFields = string.Empty;
            ViewAttributes = string.Empty;
        }

        public SPQuery(SPView view)
            : this()
        {
            Query = view.Query;
            RowLimit = view.RowLimit;
        }

        /// <summary>The CAML of the query: Where and OrderBy elements.</summary>
        public string Query { get; set; }

        public string ViewFields { get; set; }

        public bool ViewFieldsOnly { get; set; }

        /// <summary>Attributes of the view, such as Scope="Recursive".</summary>
        public string ViewAttributes { get; set; }

        public uint RowLimit { get; set; }

        public SPFolder Folder { get; set; }

        /// <summary>Where the page to read starts; null for the first page.</summary>
        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }

        /// <summary>The whole query as a View element (Query, ViewFields, RowLimit and the Scope attribute).</summary>
        public string ViewXml
        {
            get
            {
                XElement view = XElement.Parse("<View " + (ViewAttributes ?? string.Empty) + "><Query>" + Query + "</Query><ViewFields>" + ViewFields + "</ViewFields></View>");
                if (RowLimit > 0)
                    view.Add(new XElement("RowLimit", RowLimit));
                return view.ToString(SaveOptions.DisableFormatting);
            }
            set
            {
                XElement view = XElement.Parse(value);
                Query = Inner(view.Element("Query"));
                ViewFields = Inner(view.Element("ViewFields"));
                XElement rowLimit = view.Element("RowLimit");
                RowLimit = rowLimit == null ? 0 : uint.Parse(rowLimit.Value.Trim(), CultureInfo.InvariantCulture);
                XAttribute scope = view.Attribute("Scope");
                ViewAttributes = scope == null ? string.Empty : "Scope=\"" + scope.Value + "\"";
            }
        }

        private static string Inner(XElement element)
        {
            return element == null ? string.Empty : string.Concat(element.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)).ToArray());
        }
    }

    /// <summary>The place in a query's result where the next page starts.</summary>
    public class SPListItemCollectionPosition
    {
        public SPListItemCollectionPosition(string pagingInfo)
        {
            PagingInfo = pagingInfo;
        }

        /// <summary>"Paged=TRUE&amp;p_Index=n": n items of the result come before the page.</summary>
        public string PagingInfo { get; private set; }

        internal int Index
        {
            get { return int.Parse(PagingInfo.Substring(PagingInfo.LastIndexOf('=') + 1), CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// Selects the rows of a query: the folder (and its subfolders when the scope is recursive),
    /// the Where element (Eq, Neq, Gt, Geq, Lt, Leq, BeginsWith, Contains, IsNull, IsNotNull, And,
    /// Or), the OrderBy element, then one page of RowLimit rows from ListItemCollectionPosition.
    /// A FieldRef names a field by internal name or title, or by ID. Values compare by their Type:
    /// numbers as numbers, dates by day unless IncludeTimeValue="TRUE", text without case, a lookup
    /// or user by its shown value or, with LookupId="TRUE" on the FieldRef, by its id; a Value
    /// holding &lt;UserID/&gt; is the current user's id. An empty field matches only IsNull.
    /// </summary>
    internal static class SPQueryEvaluator
    {
        internal static IEnumerable<SPListItem> Evaluate(SPList list, SPQuery query, IEnumerable<SPListItem> items, out SPListItemCollectionPosition next)
        {
            if (query.Folder != null)
            {
                bool recursive = (query.ViewAttributes ?? string.Empty).IndexOf("Recursive", StringComparison.OrdinalIgnoreCase) >= 0;
                items = items.Where(i => InFolder(list, i, query.Folder.ServerRelativeUrl, recursive));
            }
            XElement caml = XElement.Parse("<Query>" + (query.Query ?? string.Empty) + "</Query>");
            XElement where = caml.Element("Where");
            if (where != null && where.Elements().Any())
                items = items.Where(i => Matches(list, i, where.Elements().First()));
            XElement orderBy = caml.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> ordered = null;
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    SPField field = Field(list, fieldRef);
                    bool descending = string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, object> key = i => Raw(i, field);
                    ordered = ordered == null
                        ? (descending ? items.OrderByDescending(key, ValueComparer.Instance) : items.OrderBy(key, ValueComparer.Instance))
                        : (descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
                }
                if (ordered != null)
                    items = ordered;
            }
            List<SPListItem> result = items.ToList();
            int start = query.ListItemCollectionPosition == null ? 0 : query.ListItemCollectionPosition.Index;
            int count = query.RowLimit > 0 ? (int)query.RowLimit : result.Count;
            next = start + count < result.Count ? new SPListItemCollectionPosition("Paged=TRUE&p_Index=" + (start + count)) : null;
            return result.Skip(start).Take(count);
        }

        private static bool InFolder(SPList list, SPListItem item, string folder, bool recursive)
        {
            object fileRef;
            string path = item.Values.TryGetValue("FileRef", out fileRef) && fileRef != null ? fileRef.ToString() : SPUrl.Combine(list.RootFolder.ServerRelativeUrl, item.ID.ToString(CultureInfo.InvariantCulture));
            string parent = path.Substring(0, path.LastIndexOf('/'));
            return recursive ? SPUrl.IsUnder(parent, folder) : string.Equals(parent, folder.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(SPList list, SPListItem item, XElement condition)
        {
            List<XElement> parts = condition.Elements().ToList();
            switch (condition.Name.LocalName)
            {
                case "And":
                    return Matches(list, item, parts[0]) && Matches(list, item, parts[1]);
                case "Or":
                    return Matches(list, item, parts[0]) || Matches(list, item, parts[1]);
                case "IsNull":
                    return IsEmpty(Raw(item, Field(list, parts[0])));
                case "IsNotNull":
                    return !IsEmpty(Raw(item, Field(list, parts[0])));
            }
            XElement fieldRef = condition.Element("FieldRef");
            SPField field = Field(list, fieldRef);
            bool byId = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            object itemValue = Comparable(Raw(item, field), field, byId);
            if (IsEmpty(itemValue))
                return false;
            XElement value = condition.Element("Value");
            if (value != null && value.Element("UserID") != null)
                value = new XElement("Value", list.ParentWeb.CurrentUser.ID);
            switch (condition.Name.LocalName)
            {
                case "Eq":
                    return Compare(itemValue, value) == 0;
                case "Neq":
                    return Compare(itemValue, value) != 0;
                case "Gt":
                    return Compare(itemValue, value) > 0;
                case "Geq":
                    return Compare(itemValue, value) >= 0;
                case "Lt":
                    return Compare(itemValue, value) < 0;
                case "Leq":
                    return Compare(itemValue, value) <= 0;
                case "BeginsWith":
                    return itemValue.ToString().StartsWith(value.Value, StringComparison.OrdinalIgnoreCase);
                case "Contains":
                    return itemValue.ToString().IndexOf(value.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    throw new NotSupportedException("The SharePoint stand-in does not evaluate the CAML element " + condition.Name.LocalName + ".");
            }
        }

        private static SPField Field(SPList list, XElement fieldRef)
        {
            string id = (string)fieldRef.Attribute("ID");
            return id != null ? list.Fields[new Guid(id)] : list.Fields.GetField((string)fieldRef.Attribute("Name"));
        }

        private static object Raw(SPListItem item, SPField field)
        {
            object value;
            return item.Values.TryGetValue(field.ValueName, out value) ? value : null;
        }

        private static bool IsEmpty(object value)
        {
            return value == null || (value is string && ((string)value).Length == 0);
        }

        // A lookup or user value compares by its shown value, or by its id.
        private static object Comparable(object value, SPField field, bool byId)
        {
            if (value == null || (field.Type != SPFieldType.Lookup && field.Type != SPFieldType.User))
                return value;
            SPFieldLookupValue lookup = new SPFieldLookupValue(value.ToString());
            return byId ? (object)lookup.LookupId : lookup.LookupValue;
        }

        // Compares the item's value with a CAML Value element, read as the item's kind of value.
        private static int Compare(object itemValue, XElement value)
        {
            string text = value.Value;
            if (itemValue is DateTime)
            {
                // "2026-01-15T00:00:00Z" is the site's clock time, as SPUtility writes it.
                DateTime date = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                DateTime stored = (DateTime)itemValue;
                if (!string.Equals((string)value.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase))
                    return stored.Date.CompareTo(date.Date);
                return stored.CompareTo(date);
            }
            if (itemValue is bool)
                return ((bool)itemValue).CompareTo(text == "1" || string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase));
            if (itemValue is int || itemValue is double)
                return Convert.ToDouble(itemValue, CultureInfo.InvariantCulture).CompareTo(double.Parse(text, CultureInfo.InvariantCulture));
            return string.Compare(itemValue.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }

        private class ValueComparer : IComparer<object>
        {
            internal static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (IsEmpty(x) || IsEmpty(y))
                    return IsEmpty(x).CompareTo(IsEmpty(y)) * -1;
                if (x is string && y is string)
                    return string.Compare((string)x, (string)y, StringComparison.OrdinalIgnoreCase);
                return System.Collections.Comparer.DefaultInvariant.Compare(x, y);
            }
        }
    }
}
