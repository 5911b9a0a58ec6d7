/*
 * Lets a view model gain and lose properties at run time. Run-time properties are kept as property
 * descriptors and appended after the class's declared properties by GetProperties. The generic
 * get, set and display-name methods find properties by exact name through that combined list.
 * Changes are reported through the standard property-change events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obnodex.WellAssignments.ViewModels
{
    /// <summary>
    /// Base class for all dynamic view models. This class deals with adding and removing properties in an object at run-time.
    /// </summary>
    public class DynamicPropertyViewModelBase : CustomTypeDescriptor, INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Descriptors added at run time. GetProperties lists them after the declared properties,
        /// in this list's order.
        /// </summary>
        private List<PropertyDescriptor> _myProperties = new();

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Implementation of INotifyPropertyChanging
        public event PropertyChangingEventHandler PropertyChanging;

        public void NotifyOnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
        #endregion

        #region General methods
        public void SetPropertyValue<T>(string propertyName, T propertyValue)
        {
            propertyName = Sanitize(propertyName);
            // The search covers declared and run-time properties, comparing names
            // case-sensitively. With zero matches or more than one, the call silently does
            // nothing.
            IEnumerable<PropertyDescriptor> kProps = GetProperties().Cast<PropertyDescriptor>().Where(prop => prop.Name.Equals(propertyName));
            if (kProps is not null && kProps.Count() == 1)
            {
                kProps.First().SetValue(this, propertyValue);
                NotifyOnPropertyChanged(propertyName);
            }
        }

        public T GetPropertyValue<T>(string propertyName)
        {
            propertyName = Sanitize(propertyName);
            IEnumerable<PropertyDescriptor> kProps = GetProperties().Cast<PropertyDescriptor>().Where(prop => prop.Name.Equals(propertyName));
            // Zero matches and duplicate names are treated the same way, as a missing property.
            if (kProps is null || kProps.Count() != 1)
            {
                throw new Exception("The property doesn't exist.");
            }

            PropertyDescriptor kProp = kProps.First();
            // The cast throws when the stored value is not a T.
            return (T)kProp.GetValue(this);
        }

        public void AddProperty<T, U>(string propertyName, string displayName = null) where U : DynamicPropertyViewModelBase
        {
            string origPropertyName = propertyName;
            propertyName = Sanitize(propertyName);
            // Only run-time properties are checked, so a second add with the same name is ignored.
            // A name equal to a declared property still gets added, and the two matches then make
            // the get, set and rename methods treat the name as missing.
            if (_myProperties.Any(prop => prop.Name == propertyName))
            {
                return;
            }

            var kPropertyDesc = new CustomPropertyDescriptor<T>(propertyName, typeof(U));
            // Without a display name, the caller's name is shown as given, before Sanitize runs.
            if (displayName == null)
            {
                kPropertyDesc.SetDisplayName(origPropertyName);
            }
            else
            {
                kPropertyDesc.SetDisplayName(displayName);
            }
            _myProperties.Add(kPropertyDesc);

            // Value changes reported by the descriptor for this instance raise PropertyChanged
            // under the property name.
            kPropertyDesc.AddValueChanged(this, (o, e) =>
            {
                NotifyOnPropertyChanged(propertyName);
            });
        }

        public void SetPropertyDisplayName<T>(string propertyName, string displayName, T propertyType)
        {
            propertyName = Sanitize(propertyName);
            
            IEnumerable<PropertyDescriptor> kProps = GetProperties().Cast<PropertyDescriptor>().Where(prop => prop.Name.Equals(propertyName));
            if (kProps is null || kProps.Count() != 1)
            {
                throw new Exception("The property doesn't exist.");
            }

            // The display name changes only when the descriptor was created with the same T. The
            // propertyType argument serves only to infer T, and a different T leaves the name
            // unchanged without an error.
            if (kProps.FirstOrDefault(p => p.Name == propertyName) is CustomPropertyDescriptor<T> kPropertyDesc)
            {
                kPropertyDesc.SetDisplayName(displayName);
            }
        }

        public void RemoveProperty(string propertyName)
        {
            // An unknown name leaves the list unchanged.
            PropertyDescriptor kPropertyDesc = _myProperties.FirstOrDefault(prop => prop.Name == propertyName);
            if (kPropertyDesc != null)
            {
                kPropertyDesc.RemoveValueChanged(this, (o, e) =>
                {
                    NotifyOnPropertyChanged(propertyName);
                });
                _myProperties.Remove(kPropertyDesc);
            }
        }

        public void ReorderPropertiesToList(List<string> orderedList)
        {
            // Names missing from orderedList get index -1 and sort first. OrderBy is stable, so
            // ties keep their current order. For example, properties A, B, C with the list ["B",
            // "A"] become C, B, A. Declared properties stay ahead of all of these.
            _myProperties = _myProperties.OrderBy(d => orderedList.IndexOf(d.Name)).ToList();
            
            // Listeners receive the method's name as the changed property's name.
            NotifyOnPropertyChanged(nameof(ReorderPropertiesToList));
        }

        private string Sanitize(string s)
        {
            return s;
        }
        #endregion

        #region TypeConverter
        /// <summary>
        /// A new collection is built on each call, with declared properties first and then the
        /// run-time ones.
        /// </summary>
        public override PropertyDescriptorCollection GetProperties() =>
            new(base.GetProperties().Cast<PropertyDescriptor>()
                 .Concat(_myProperties).ToArray());
        #endregion
    }
}
