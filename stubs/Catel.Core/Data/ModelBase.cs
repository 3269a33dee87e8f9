// Stand-in for Catel.Core (not served by any registry): a property bag with change notification
// and serialization of its registered properties.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Catel.Data
{
    [Serializable]
    public abstract class ModelBase : INotifyPropertyChanged, ISerializable
    {
        /// <summary>
        /// The registered properties of each type, found in its static <see cref="PropertyData"/> fields.
        /// </summary>
        private static readonly Dictionary<Type, PropertyData[]> PropertiesByType = new Dictionary<Type, PropertyData[]>();

        /// <summary>
        /// The values set on this instance; a property not in here reads as its default.
        /// </summary>
        private readonly Dictionary<PropertyData, object> _values = new Dictionary<PropertyData, object>();

        protected ModelBase()
        {
        }

        /// <summary>
        /// Derived types read their own entries from <paramref name="info"/>.
        /// </summary>
        protected ModelBase(SerializationInfo info, StreamingContext context)
        {
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected static PropertyData RegisterProperty(string name, Type type, object defaultValue = null,
            EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler = null,
            bool includeInSerialization = true, bool includeInBackup = true, bool isModelBaseProperty = false)
        {
            return new PropertyData(name, type, defaultValue, propertyChangedEventHandler, includeInSerialization);
        }

        protected static PropertyData RegisterProperty<TValue>(string name, Type type, TValue defaultValue = default(TValue),
            EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler = null,
            bool includeInSerialization = true, bool includeInBackup = true, bool isModelBaseProperty = false)
        {
            return RegisterProperty(name, type, (object)defaultValue, propertyChangedEventHandler, includeInSerialization,
                includeInBackup, isModelBaseProperty);
        }

        /// <summary>
        /// Returns the value set, else the registered default; a value that is not a
        /// <typeparamref name="TValue"/> (such as a null default of a value type) reads as default(TValue).
        /// </summary>
        protected TValue GetValue<TValue>(PropertyData property)
        {
            return GetValueObject(property) is TValue value ? value : default(TValue);
        }

        /// <summary>
        /// Stores a value that differs from the current one, then calls the property's handler,
        /// <see cref="OnPropertyChanged"/> and <see cref="PropertyChanged"/> on the calling thread.
        /// </summary>
        protected virtual void SetValue(PropertyData property, object value)
        {
            object oldValue;
            lock (_values)
            {
                oldValue = GetValueObject(property);
                if (Equals(oldValue, value))
                {
                    return;
                }

                _values[property] = value;
            }

            // No lock is held while notifying: handlers set values again.
            var e = new AdvancedPropertyChangedEventArgs(this, this, property.Name, oldValue, value);
            property.PropertyChangedEventHandler?.Invoke(this, e);
            RaisePropertyChanged(this, e);
        }

        /// <summary>
        /// Announces a change of a property whose old and new values are not known.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            RaisePropertyChanged(this, new AdvancedPropertyChangedEventArgs(this, this, propertyName, null, null));
        }

        /// <summary>
        /// <see cref="PropertyChanged"/> is raised whether or not an override of
        /// <see cref="OnPropertyChanged"/> calls the base.
        /// </summary>
        protected void RaisePropertyChanged(object sender, AdvancedPropertyChangedEventArgs e)
        {
            OnPropertyChanged(e);
            PropertyChanged?.Invoke(sender, e);
        }

        protected virtual void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Writes every registered property that is included in serialization by its name.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (var property in GetRegisteredProperties(GetType()).Where(p => p.IncludeInSerialization))
            {
                info.AddValue(property.Name, GetValueObject(property), property.Type);
            }
        }

        private object GetValueObject(PropertyData property)
        {
            lock (_values)
            {
                return _values.TryGetValue(property, out var value) ? value : property.DefaultValue;
            }
        }

        private static PropertyData[] GetRegisteredProperties(Type type)
        {
            lock (PropertiesByType)
            {
                if (!PropertiesByType.TryGetValue(type, out var properties))
                {
                    var fields = new List<FieldInfo>();
                    for (var current = type; current != null; current = current.BaseType)
                    {
                        fields.AddRange(current.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .Where(f => f.FieldType == typeof(PropertyData)));
                    }

                    properties = fields.Select(f => (PropertyData)f.GetValue(null)).Where(p => p != null).ToArray();
                    PropertiesByType[type] = properties;
                }

                return properties;
            }
        }
    }
}
