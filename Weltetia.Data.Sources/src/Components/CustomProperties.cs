/*
 * Exposes a list of named, typed values as if they were properties of one object, and caches
 * tabular connection data per web part. CustomProperties stores CustomProperty entries and,
 * through its ICustomTypeDescriptor members, reports each entry to component-model consumers as a
 * property descriptor. It hands most other queries to the default type description.
 * TableConsumerHelper copies incoming rows into a new DataTable shaped by a schema and stores it
 * in the ASP.NET cache under a key built from the web part id, where GetTableData later reads it
 * back.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;

namespace Weltetia.Data.Sources.Components
{
    /// <summary>
    /// A named slot with a declared Type; Value can be set to anything and is not checked against
    /// Type here.
    /// </summary>
    public class CustomProperty
    {
        // Properties
        public object Value { get; set; }
        public Type Type { get; private set; }
        public string Name { get; private set; }

        // Constructor
        public CustomProperty(string name, Type type)
        {
            this.Name = name;
            this.Type = type;
        }
    }

    public class CustomProperties : CollectionBase, ICustomTypeDescriptor
    {
        // Add
        public void Add(CustomProperty value)
        {
            this.List.Add(value);
        }

        // Remove
        public void Remove(CustomProperty value)
        {
            // Matches on Name rather than on reference, so an entry with the same name as value is
            // removed. Only the first match goes, and returning right after the removal stops the
            // foreach before its enumerator sees the changed list, which would otherwise throw. A
            // null value throws as soon as the list has an entry.
            foreach (CustomProperty Item in this.List)
            {
                if (Item.Name == value.Name)
                {
                    this.List.Remove(Item);
                    return;
                }
            }
        }

        // this[]
        public CustomProperty this[int index]
        {
            get
            {
                return (CustomProperty)this.List[index];
            }
            set
            {
                this.List[index] = value;
            }
        }

        // GetAttributes
        public System.ComponentModel.AttributeCollection GetAttributes()
        {
            // Passing true makes TypeDescriptor ignore this class's own ICustomTypeDescriptor, so
            // the default reflection-based answer comes back instead of a call into these methods
            // again.
            return TypeDescriptor.GetAttributes(this, true);
        }

        // GetClassName
        public String GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        // GetComponentName
        public String GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        // GetConverter
        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        // GetDefaultEvent
        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        // GetDefaultProperty
        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        // GetEditor
        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        // GetEvents
        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        // GetEvents
        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        // GetProperties
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            // Create a collection object to hold property descriptors
            PropertyDescriptorCollection pds =
               new PropertyDescriptorCollection(null);

            // Iterate the list of custom properties
            for (int i = 0; i < this.Count; i++)
            {
                // Create a property descriptor for the custom property and add to the property descriptor collection
                CustomProperty cp = this[i];
                // Builds one descriptor per entry, in list order. The attributes filter is handed
                // to each descriptor rather than used to drop entries, so the result has exactly
                // Count items.
                CustomPropertyDescriptor pd = new CustomPropertyDescriptor(ref cp, attributes);
                pds.Add(pd);
            }
            // return the property descriptor collection
            return pds;
        }

        // GetProperties
        public PropertyDescriptorCollection GetProperties()
        {
            // Unlike the overload above, this returns the class's reflected members, not the
            // stored entries.
            return TypeDescriptor.GetProperties(this, true);
        }

        // GetPropertyOwner
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Each descriptor, including those built from entries, resolves against this
            // collection as the owning instance.
            return this;
        }
    }

    public static class TableConsumerHelper
    {
        public static System.Data.DataTable TableData;

        public static System.Data.DataTable GetTableData(string WebPartId)
        {
            // The key must match the one written in ProcessAndStoreTableData; for example, id
            // "wp1" gives "DataTableConnection_wp1". The result is null when nothing is stored or
            // the entry has expired.
            string strTableConID = string.Format("DataTableConnection_{0}", WebPartId);

            return (System.Data.DataTable)System.Web.HttpContext.Current.Cache.Get(strTableConID);
        }

        public static void ProcessAndStoreTableData(System.Collections.ICollection tableData, System.ComponentModel.PropertyDescriptorCollection schema, string WebPartId)
        {
            System.Data.DataTable dtData = new System.Data.DataTable("Table Data");

            foreach (System.ComponentModel.PropertyDescriptor prop in schema)
            {
                // Columns take the descriptors' display names and types in schema order; two
                // descriptors with the same display name make Columns.Add throw.
                dtData.Columns.Add(prop.DisplayName, prop.PropertyType);
            }

            var rowsCastToDataRow = tableData.OfType<System.Data.DataRow>();
            var rowsCastToDataRowCol = tableData.OfType<System.Data.DataRowView>();

            // Plain DataRow items take priority, and DataRowView items are read only when no
            // DataRow is present, so a mixed collection keeps just its DataRows. A collection
            // holding neither leaves a table with columns but no rows.
            if (rowsCastToDataRow.Count() > 0)
            {
                foreach (System.Data.DataRow drData in rowsCastToDataRow)
                {
                    dtData.ImportRow(drData);
                }
            }
            else if (rowsCastToDataRowCol.Count() > 0)
            {
                foreach (System.Data.DataRowView drData in rowsCastToDataRowCol)
                {
                    // Each view is unwrapped to its underlying row before the import.
                    dtData.ImportRow(drData.Row);
                }
            }

            string strTableConID = string.Format("DataTableConnection_{0}", WebPartId);

            // Any earlier table for this web part is dropped first, so the new one replaces it.
            if (System.Web.HttpContext.Current.Cache[strTableConID] != null)
            {
                System.Web.HttpContext.Current.Cache.Remove(strTableConID);                
            }

            // Expires absolutely 1440 minutes (24 hours) after now. TimeSpan.Zero means no sliding
            // renewal, so reading the entry does not extend its life.
            System.Web.HttpContext.Current.Cache.Insert(strTableConID, dtData, null, DateTime.Now.AddMinutes(1440), TimeSpan.Zero);
        }
    }
}
