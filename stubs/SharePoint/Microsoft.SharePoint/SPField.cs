// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Fields (columns) of a list and the values they hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The numbers behind these members differ from SharePoint's from Guid onward, because
    /// SharePoint has Threading between Computed and Guid and further members. A cast from a stored
    /// SharePoint type number can therefore give a different member here.
    /// </summary>
    public enum SPFieldType
    {
        Invalid,
        Integer,
        Text,
        Note,
        DateTime,
        Counter,
        Choice,
        Lookup,
        Boolean,
        Number,
        Currency,
        URL,
        Computed,
        Guid,
        MultiChoice,
        Calculated,
        File,
        Attachments,
        User,
        ModStat,
        ContentTypeId
    }

    public enum SPRichTextMode
    {
        Compatible,
        FullHtml,
        HtmlAsXml,
        ThemeHtml
    }

    public static class SPBuiltInFieldId
    {
        /// <summary>
        /// The ids are worked out by SPFarm.StableId from a name rather than being SharePoint's
        /// fixed built-in field GUIDs. Code holding those literal GUIDs will not match these fields
        /// in this stub.
        /// </summary>
        public static readonly Guid ID = SPFarm.StableId("field:ID");
        public static readonly Guid Title = SPFarm.StableId("field:Title");
        public static readonly Guid Created = SPFarm.StableId("field:Created");
        public static readonly Guid Modified = SPFarm.StableId("field:Modified");
        public static readonly Guid Author = SPFarm.StableId("field:Author");
        public static readonly Guid Editor = SPFarm.StableId("field:Editor");
        public static readonly Guid FileLeafRef = SPFarm.StableId("field:FileLeafRef");
        public static readonly Guid FileRef = SPFarm.StableId("field:FileRef");
        public static readonly Guid LinkTitle = SPFarm.StableId("field:LinkTitle");
        public static readonly Guid LinkTitleNoMenu = SPFarm.StableId("field:LinkTitleNoMenu");
    }

    public class SPField
    {
        internal SPField(SPFieldCollection fields, string internalName, string title, SPFieldType type, Guid id)
        {
            ParentList = fields.List;
            Fields = fields;
            InternalName = internalName;
            Title = title;
            Type = type;
            Id = id;
            ShowInDisplayForm = ShowInEditForm = ShowInNewForm = ShowInListSettings = ShowInViewForms = ShowInVersionHistory = true;
        }

        internal SPFieldCollection Fields { get; private set; }

        public SPList ParentList { get; private set; }

        public Guid Id { get; private set; }

        public string InternalName { get; private set; }

        public string StaticName
        {
            get { return InternalName; }
        }

        // The field whose stored value this field shows: LinkTitle and LinkTitleNoMenu show the Title.
        internal string ValueName
        {
            get { return Id == SPBuiltInFieldId.LinkTitle || Id == SPBuiltInFieldId.LinkTitleNoMenu ? "Title" : InternalName; }
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public SPFieldType Type { get; set; }

        /// <summary>
        /// This is only the enum name, so a lookup or user field with AllowMultipleValues still
        /// gives "Lookup" or "User" here. SharePoint gives "LookupMulti" or "UserMulti" in that
        /// case.
        /// </summary>
        public string TypeAsString
        {
            get { return Type.ToString(); }
        }

        public bool Required { get; set; }

        public bool Hidden { get; set; }

        /// <summary>The .NET type of the field's values; null for calculated and computed fields.</summary>
        public virtual Type FieldValueType
        {
            // User and URL fields fall through to TableType and give string here, whereas
            // SharePoint gives SPFieldUserValue and SPFieldUrlValue.
            get
            {
                switch (Type)
                {
                    case SPFieldType.Calculated:
                    case SPFieldType.Computed:
                        return null;
                    case SPFieldType.Lookup:
                        return typeof(SPFieldLookupValue);
                    case SPFieldType.MultiChoice:
                        return typeof(SPFieldMultiChoiceValue);
                    default:
                        return TableType;
                }
            }
        }

        // The column type of the field in SPListItemCollection.GetDataTable().
        internal Type TableType
        {
            get
            {
                switch (Type)
                {
                    case SPFieldType.Integer:
                    case SPFieldType.Counter:
                        return typeof(int);
                    case SPFieldType.Number:
                    case SPFieldType.Currency:
                        return typeof(double);
                    case SPFieldType.DateTime:
                        return typeof(DateTime);
                    case SPFieldType.Boolean:
                        return typeof(bool);
                    case SPFieldType.Guid:
                        return typeof(Guid);
                    default:
                        return typeof(string);
                }
            }
        }

        /// <summary>
        /// This is worked out from the type and has no setter in this stub. SharePoint's
        /// ReadOnlyField is a settable property taken from the field's schema.
        /// </summary>
        public bool ReadOnlyField
        {
            get { return Type == SPFieldType.Counter || Type == SPFieldType.Computed || Type == SPFieldType.Calculated; }
        }

        public string DefaultValue { get; set; }

        public bool ShowInDisplayForm { get; set; }

        public bool ShowInEditForm { get; set; }

        public bool ShowInNewForm { get; set; }

        public bool ShowInListSettings { get; set; }

        public bool ShowInViewForms { get; set; }

        public bool ShowInVersionHistory { get; set; }

        /// <summary>Saves the field; after a change of Type the list holds a field object of the new kind.</summary>
        public void Update()
        {
            if (Fields.Cast<SPField>().Any(f => f != this && f.Id != Id && string.Equals(f.Title, Title, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A field named {0} already exists.", Title));
            Fields.Replace(this);
        }

        public void Delete()
        {
            Fields.Delete(InternalName);
        }

        public override string ToString()
        {
            return Title;
        }

        internal void CopyTo(SPField other)
        {
            other.Description = Description;
            other.Required = Required;
            other.Hidden = Hidden;
            other.DefaultValue = DefaultValue;
            other.ShowInDisplayForm = ShowInDisplayForm;
            other.ShowInEditForm = ShowInEditForm;
            other.ShowInNewForm = ShowInNewForm;
            other.ShowInListSettings = ShowInListSettings;
            other.ShowInViewForms = ShowInViewForms;
            other.ShowInVersionHistory = ShowInVersionHistory;
        }

        // The value as this field stores it.
        internal virtual object Normalize(object value)
        {
            if (value == null || (value is string && ((string)value).Length == 0))
                return null;
            switch (Type)
            {
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    string text = value as string;
                    if (text == "1" || text == "0")
                        return text == "1";
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case SPFieldType.DateTime:
                    return value is DateTime ? value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case SPFieldType.Guid:
                    return value is Guid ? value : new Guid(value.ToString());
                case SPFieldType.Lookup:
                case SPFieldType.User:
                    return value is int ? new SPFieldLookupValue((int)value, null).ToString() : value.ToString();
                default:
                    return value is string ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static SPField Create(SPFieldCollection fields, string internalName, string title, SPFieldType type, Guid id)
        {
            switch (type)
            {
                case SPFieldType.Note:
                    return new SPFieldMultiLineText(fields, internalName, title, id);
                case SPFieldType.Lookup:
                case SPFieldType.User:
                    return new SPFieldLookup(fields, internalName, title, type, id);
                case SPFieldType.Calculated:
                    return new SPFieldCalculated(fields, internalName, title, id);
                case SPFieldType.ModStat:
                    return new SPFieldModStat(fields, internalName, title, id);
                default:
                    return new SPField(fields, internalName, title, type, id);
            }
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        internal SPFieldMultiLineText(SPFieldCollection fields, string internalName, string title, Guid id)
            : base(fields, internalName, title, SPFieldType.Note, id)
        {
            NumberOfLines = 6;
        }

        public bool RichText { get; set; }

        public SPRichTextMode RichTextMode { get; set; }

        public int NumberOfLines { get; set; }

        public bool AppendOnly { get; set; }
    }

    /// <summary>A field whose value is worked out from a formula; the stand-in stores the value given.</summary>
    public class SPFieldCalculated : SPField
    {
        internal SPFieldCalculated(SPFieldCollection fields, string internalName, string title, Guid id)
            : base(fields, internalName, title, SPFieldType.Calculated, id)
        {
            OutputType = SPFieldType.Text;
        }

        public string Formula { get; set; }

        /// <summary>The type of the worked-out values.</summary>
        public SPFieldType OutputType { get; set; }

        internal override object Normalize(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The approval status field of a list with content approval.</summary>
    public class SPFieldModStat : SPField
    {
        internal SPFieldModStat(SPFieldCollection fields, string internalName, string title, Guid id)
            : base(fields, internalName, title, SPFieldType.ModStat, id)
        {
        }
    }

    /// <summary>Several choices, written ";#a;#b;#".</summary>
    public class SPFieldMultiChoiceValue
    {
        private readonly List<string> choices = new List<string>();

        public SPFieldMultiChoiceValue(string fieldValue)
        {
            if (!string.IsNullOrEmpty(fieldValue))
                choices.AddRange(fieldValue.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
        }

        public int Count
        {
            get { return choices.Count; }
        }

        public string this[int index]
        {
            get { return choices[index]; }
        }

        public override string ToString()
        {
            return choices.Count == 0 ? string.Empty : ";#" + string.Join(";#", choices.ToArray()) + ";#";
        }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(SPFieldCollection fields, string internalName, string title, SPFieldType type, Guid id)
            : base(fields, internalName, title, type, id)
        {
            LookupField = "Title";
        }

        /// <summary>The id ("{guid}") of the list looked up.</summary>
        public string LookupList { get; set; }

        public Guid LookupWebId { get; set; }

        /// <summary>Internal name of the field shown from the looked-up item.</summary>
        public string LookupField { get; set; }

        public bool AllowMultipleValues { get; set; }

        internal override object Normalize(object value)
        {
            if (value is int && !string.IsNullOrEmpty(LookupList))
            {
                SPList target = ParentList.ParentWeb.Lists.GetList(new Guid(LookupList), false);
                Dictionary<string, object> row = target.FindRow((int)value);
                object shown = null;
                if (row != null)
                    row.TryGetValue(LookupField, out shown);
                return new SPFieldLookupValue((int)value, shown == null ? null : shown.ToString()).ToString();
            }
            return base.Normalize(value);
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            List = list;
        }

        public SPList List { get; private set; }

        public int Count
        {
            get { return fields.Count; }
        }

        public SPField this[int index]
        {
            get { return fields[index]; }
        }

        /// <summary>The field with this display name (or internal name); an ArgumentException when there is none.</summary>
        public SPField this[string displayName]
        {
            get { return GetField(displayName); }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = fields.Find(f => f.Id == id);
                if (field == null)
                    throw new ArgumentException(string.Format("Value does not fall within the expected range: no field with the id {0}.", id));
                return field;
            }
        }

        /// <summary>The field by internal name or display name.</summary>
        public SPField GetField(string name)
        {
            SPField field = Find(name);
            if (field == null)
                throw new ArgumentException(string.Format("Value does not fall within the expected range: no field named {0} in the list {1}.", name, List.Title));
            return field;
        }

        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = fields.Find(f => string.Equals(f.InternalName, internalName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new ArgumentException(string.Format("Value does not fall within the expected range: no field with the internal name {0}.", internalName));
            return field;
        }

        public bool ContainsField(string name)
        {
            return Find(name) != null;
        }

        public bool ContainsFieldWithStaticName(string staticName)
        {
            return TryGetFieldByStaticName(staticName) != null;
        }

        public SPField TryGetFieldByStaticName(string staticName)
        {
            return fields.Find(f => string.Equals(f.StaticName, staticName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a field and returns its internal name, made from the display name.</summary>
        public string Add(string displayName, SPFieldType type, bool required)
        {
            if (string.IsNullOrEmpty(displayName))
                throw new ArgumentException("A field needs a name.", "displayName");
            if (fields.Exists(f => string.Equals(f.Title, displayName, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A duplicate field name \"{0}\" was found.", displayName));
            // There is no cut to 32 characters as SharePoint makes, so a long display name gives a
            // longer internal name here. When the encoded name already exists as an internal name,
            // UniqueInternalName appends 0, then 1 and so on.
            string internalName = UniqueInternalName(Encode(displayName));
            SPField field = SPField.Create(this, internalName, displayName, type, Guid.NewGuid());
            field.Required = required;
            fields.Add(field);
            return internalName;
        }

        public string AddLookup(string displayName, Guid lookupListId, bool required)
        {
            string internalName = Add(displayName, SPFieldType.Lookup, required);
            ((SPFieldLookup)GetFieldByInternalName(internalName)).LookupList = lookupListId.ToString("B");
            return internalName;
        }

        public void Delete(string name)
        {
            fields.Remove(GetField(name));
        }

        public IEnumerator GetEnumerator()
        {
            return fields.GetEnumerator();
        }

        internal void AddBuiltIn(string internalName, string title, SPFieldType type, Guid id)
        {
            fields.Add(SPField.Create(this, internalName, title, type, id));
        }

        // Puts the field in place of the stored one with its id, as an object of the class its type needs.
        internal void Replace(SPField field)
        {
            int index = fields.FindIndex(f => f.Id == field.Id);
            if (index < 0)
                return;
            SPField stored = field;
            if (SPField.Create(this, field.InternalName, field.Title, field.Type, field.Id).GetType() != field.GetType())
            {
                stored = SPField.Create(this, field.InternalName, field.Title, field.Type, field.Id);
                field.CopyTo(stored);
            }
            fields[index] = stored;
        }

        private SPField Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return fields.Find(f => f.InternalName == name)
                ?? fields.Find(f => f.Title == name)
                ?? fields.Find(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        private string UniqueInternalName(string name)
        {
            string candidate = name;
            for (int i = 0; fields.Exists(f => string.Equals(f.InternalName, candidate, StringComparison.OrdinalIgnoreCase)); i++)
                candidate = name + i;
            return candidate;
        }

        // Characters other than letters, digits and '_' become _xHHHH_ ("Stack Trace" -> "Stack_x0020_Trace").
        internal static string Encode(string displayName)
        {
            StringBuilder name = new StringBuilder();
            foreach (char c in displayName)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
                    name.Append(c);
                else
                    name.AppendFormat("_x{0:x4}_", (int)c);
            }
            return name.ToString();
        }
    }

    /// <summary>A lookup value, written "id;#value".</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue()
        {
        }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
                return;
            int separator = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            string id = separator < 0 ? fieldValue : fieldValue.Substring(0, separator);
            int lookupId;
            if (!int.TryParse(id, out lookupId))
                throw new ArgumentException(string.Format("Invalid lookup value: {0}", fieldValue));
            LookupId = lookupId;
            LookupValue = separator < 0 ? null : fieldValue.Substring(separator + 2);
        }

        public int LookupId { get; set; }

        public string LookupValue { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0};#{1}", LookupId, LookupValue);
        }
    }

    /// <summary>Several lookup values, written "id;#value;#id;#value".</summary>
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection()
        {
        }

        public SPFieldLookupValueCollection(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
                return;
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
                Add(new SPFieldLookupValue(int.Parse(parts[i], CultureInfo.InvariantCulture), parts[i + 1]));
        }

        public override string ToString()
        {
            return string.Join(";#", this.Select(v => v.ToString()).ToArray());
        }
    }
}
