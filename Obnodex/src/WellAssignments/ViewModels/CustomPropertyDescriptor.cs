/*
 * Keeps one run-time property's value and header inside the descriptor itself, so GetValue ignores
 * the component and SetValue uses it only to raise the change; DisplayName becomes the header of
 * the generated grid column.
 */
using System;
using System.ComponentModel;

namespace Obnodex.WellAssignments.ViewModels
{
    /// <summary>
    /// A property added at run time to one DynamicPropertyViewModelBase object (an analyte column of
    /// a well group). It holds that object's value; setting it raises the value-changed handlers.
    /// </summary>
    public class CustomPropertyDescriptor<T> : PropertyDescriptor
    {
        private readonly Type _componentType;
        private string _displayName;
        private T _value;

        public CustomPropertyDescriptor(string propertyName, Type componentType)
            : base(propertyName, new Attribute[0])
        {
            _componentType = componentType;
            _displayName = propertyName;
        }

        public override string DisplayName => _displayName;

        public override Type ComponentType => _componentType;

        public override bool IsReadOnly => false;

        public override Type PropertyType => typeof(T);

        /// <summary>
        /// Only the header changes; Name, passed to the base constructor, stays the key the
        /// property is looked up by.
        /// </summary>
        public void SetDisplayName(string displayName)
        {
            _displayName = displayName;
        }

        public override object GetValue(object component)
        {
            return _value;
        }

        public override void SetValue(object component, object value)
        {
            // The cast throws for a value that is not a T, and then neither the value nor the
            // handlers are touched.
            _value = (T)value;
            OnValueChanged(component, EventArgs.Empty);
        }

        /// <summary>
        /// There is no default to return to, so reset is reported as unavailable and ResetValue
        /// does nothing.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
