using System;
using System.ComponentModel;

namespace Weltetia.Data.Sources.Components
{
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// This is the same CustomProperty instance the collection holds, so SetValue changes the
        /// entry inside the collection.
        /// </summary>
        private CustomProperty _property;
        public CustomPropertyDescriptor(ref CustomProperty myProperty,
                                        Attribute[] attrs)
            : base(myProperty.Name, attrs)
        {
            _property = myProperty;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Returns the Type given to the CustomProperty, not the type of the collection.
        /// </summary>
        public override Type ComponentType
        {
            get { return _property.Type; }
        }

        /// <summary>
        /// The component argument is ignored, so every caller gets the same stored value.
        /// </summary>
        public override
        object GetValue(object component)
        {
            return _property.Value;
        }

        public override bool IsReadOnly
        {
            get { return true; }
        }

        public override Type PropertyType
        {
            // The type comes from the current value's runtime type, so it follows Value as it
            // changes and throws when Value is null.
            get { return _property.Value.GetType(); }
        }

        public override void ResetValue(object component)
        {
        }

        public override void SetValue(object component,
                                      object value)
        {
            _property.Value = value;
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
