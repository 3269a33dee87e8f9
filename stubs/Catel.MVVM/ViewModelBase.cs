// Stand-in for Catel.MVVM (not served by any registry): the view model base, a property bag that
// copies the properties mapped to a [Model] property from that model.

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Catel.Data;

namespace Catel.MVVM
{
    public abstract class ViewModelBase : ModelBase
    {
        private const BindingFlags InstanceProperties = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The [Model] properties of each view model type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> ModelPropertiesByType = new ConcurrentDictionary<Type, PropertyInfo[]>();

        private static int _lastUniqueIdentifier;

        protected ViewModelBase()
        {
            UniqueIdentifier = Interlocked.Increment(ref _lastUniqueIdentifier);
        }

        /// <summary>
        /// Unique per instance.
        /// </summary>
        public int UniqueIdentifier { get; }

        private PropertyInfo[] ModelProperties => ModelPropertiesByType.GetOrAdd(GetType(),
            type => type.GetProperties(InstanceProperties).Where(p => p.GetCustomAttribute<ModelAttribute>() != null).ToArray());

        /// <summary>
        /// Setting a [Model] property moves the change tracking to the new model and copies its
        /// mapped properties at once.
        /// </summary>
        protected override void SetValue(PropertyData property, object value)
        {
            var modelProperty = ModelProperties.FirstOrDefault(p => p.Name == property.Name);
            if (modelProperty == null)
            {
                base.SetValue(property, value);
                return;
            }

            if (modelProperty.GetValue(this) is INotifyPropertyChanged oldModel)
            {
                oldModel.PropertyChanged -= OnModelPropertyChanged;
            }

            base.SetValue(property, value);
            if (value is INotifyPropertyChanged newModel)
            {
                newModel.PropertyChanged += OnModelPropertyChanged;
            }

            CopyFromModel(value, property.Name, null);
        }

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var modelName = ModelProperties.FirstOrDefault(p => ReferenceEquals(p.GetValue(this), sender))?.Name;
            if (modelName != null)
            {
                CopyFromModel(sender, modelName, e.PropertyName);
            }
        }

        /// <summary>
        /// Copies the model's value of each property mapped to <paramref name="modelName"/> (all of
        /// them, or the one named <paramref name="propertyName"/>) into this view model.
        /// </summary>
        private void CopyFromModel(object model, string modelName, string propertyName)
        {
            if (model == null)
            {
                return;
            }

            foreach (var viewModelProperty in GetType().GetProperties(InstanceProperties))
            {
                var mapping = viewModelProperty.GetCustomAttribute<ViewModelToModelAttribute>();
                var mappedName = mapping?.Property ?? viewModelProperty.Name;
                if (mapping == null || mapping.Model != modelName || (propertyName != null && propertyName != mappedName))
                {
                    continue;
                }

                var source = model.GetType().GetProperty(mappedName)
                    ?? model.GetType().GetInterfaces().Select(i => i.GetProperty(mappedName)).FirstOrDefault(p => p != null);
                var target = GetType().GetField(viewModelProperty.Name + "Property", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (source != null && target?.GetValue(null) is PropertyData data)
                {
                    base.SetValue(data, source.GetValue(model));
                }
            }
        }
    }

    /// <summary>
    /// Marks a view model property that holds a model.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ModelAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a view model property whose value is copied from the property of the same name (or
    /// <see cref="Property"/>) of the model held by the [Model] property <see cref="Model"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ViewModelToModelAttribute : Attribute
    {
        public ViewModelToModelAttribute(string model, string property = null)
        {
            Model = model;
            Property = property;
        }

        public string Model { get; }

        public string Property { get; }
    }
}
