/*
 * Lets a set of named values built at run time appear as the properties of one object through the
 * component model. CustomProperties is a list of CustomProperty entries. Its GetProperties
 * overload that takes attributes wraps each entry in a CustomPropertyDescriptor, which reads and
 * writes that entry's Value directly. The other ICustomTypeDescriptor members return the default
 * descriptors for the collection object itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Weltetia.Charts.Business.Helpers
{
    /// <summary>
    /// Name and Type are fixed when the property is constructed, while Value can change at any
    /// time, including through the descriptor.
    /// </summary>
    public class CustomProperty
    {
        public object Value { get; set; }
        public System.Type Type { get; private set; }
        public string Name { get; private set; }

        public CustomProperty(string name,
                              System.Type type)
        {
            Name = name;
            Type = type;
        }
    }

    public class CustomProperties
        : System.Collections.CollectionBase,
          ICustomTypeDescriptor
    {

        public void Add(CustomProperty value)
        {
            this.List.Add(value);
        }

        /// <summary>
        /// Matches by Name rather than by instance and removes only the first match. Returning
        /// straight after the removal keeps the loop from going on over a list that has just
        /// changed.
        /// </summary>
        public void Remove(CustomProperty value)
        {
            foreach (CustomProperty property in this.List)
            {
                if (property.Name == value.Name)
                {
                    this.List.Remove(property);
                    return;
                }
            }
        }

        public CustomProperty this[int index]
        {
            get { return ((CustomProperty)this.List[index]); }
            set { this.List[index] = value; }
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection
            GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public PropertyDescriptorCollection
            GetProperties(Attribute[] attributes)
        {
            // A new descriptor is built for every entry on each call, in list order, so entries
            // added later show up at once. The attributes are handed to each descriptor rather
            // than used as a filter.
            PropertyDescriptor[] newProps = new PropertyDescriptor[this.Count];
            for (int i = 0; i < this.Count; i++)
            {
                CustomProperty prop = this[i];
                newProps[i] = new CustomPropertyDescriptor(ref prop, attributes);
            }

            return new
              PropertyDescriptorCollection(newProps);
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // This overload bypasses the custom descriptors, so it gives the collection class's
            // own properties, not the entries.
            return TypeDescriptor.GetProperties(this, true);
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every descriptor reports the collection itself as the owner of its value.
            return this;
        }
    }
}
