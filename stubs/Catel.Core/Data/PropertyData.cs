// Stand-in for Catel.Core (not served by any registry): the description of a registered property.

using System;

namespace Catel.Data
{
    public class PropertyData
    {
        internal PropertyData(string name, Type type, object defaultValue,
            EventHandler<AdvancedPropertyChangedEventArgs> propertyChangedEventHandler, bool includeInSerialization)
        {
            Name = name;
            Type = type;
            DefaultValue = defaultValue;
            PropertyChangedEventHandler = propertyChangedEventHandler;
            IncludeInSerialization = includeInSerialization;
        }

        public string Name { get; }

        internal Type Type { get; }

        /// <summary>
        /// Read while no value is set; one default object is shared by all instances.
        /// </summary>
        internal object DefaultValue { get; }

        internal EventHandler<AdvancedPropertyChangedEventArgs> PropertyChangedEventHandler { get; }

        internal bool IncludeInSerialization { get; }
    }
}
