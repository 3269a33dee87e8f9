using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using Catel.Collections;
using Newtonsoft.Json.Serialization;
namespace JaltaVan.Messaging.Json
{
    /// <summary>
    /// A serialization binder that supplies type name/assembly pairs to a json serializer 
    /// for portable serliazation. Any type registered in this binder will be loaded as 
    /// requested.
    /// </summary>
    public class KnownTypesSerializationBinder : IKnownTypesSerializationBinder, ISerializationBinder
    {
        private const BindingFlags CommonFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly object _syncObject = new object();
        private ISet<Type> KnownTypes { get; }
        /// <summary>
        /// Constructor
        /// </summary>
        public KnownTypesSerializationBinder()
        {
            KnownTypes = new HashSet<Type>();
        }
        /// <summary>
        /// From ISerializationBinder - takes a given type and returns the 
        /// assembly name and type name for it.
        /// </summary>
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            if (serializedType == null) throw new ArgumentNullException("serializedType");
            assemblyName = GetAssemblyName(serializedType);
            typeName = GetTypeName(serializedType);
        }
        /// <summary>
        /// Loads a matching type from an assembly name/type name pair.
        /// </summary>
        public Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == null) throw new ArgumentNullException("typeName");
            if (string.IsNullOrWhiteSpace(typeName)) throw new ArgumentException("typeName must not be empty", "typeName");
            lock (_syncObject)
            {
                // Names must match exactly as produced by BindToName. Unknown pairs return null
                // rather than throwing, and a null assemblyName never matches a registered type.
                return KnownTypes.FirstOrDefault(t => (object.Equals(GetAssemblyName(t), assemblyName) && (object.Equals(GetTypeName(t), typeName))));
            }
        }
        /// <summary>
        /// Determines if this instance contains the given type
        /// </summary>
        public bool IsRegistered(Type type)
        {
            if (type == null) return false;
            lock (_syncObject)
            {
                return KnownTypes.Contains(type);
            }
        }
        /// <summary>
        /// Registers the given type with this binder. 
        /// </summary>
        /// <remarks>
        /// This supports resolve from the given type attribtues, fields, properties, etc.
        /// 
        /// Recursive registration takes all the given types and gets
        ///                 the following:
        ///                 1. others from attributes of the type
        ///                 2. others from nested types of the type
        ///                 3. others from conventionally serialized fields
        ///                 4. others from conventionally serialized properties
        ///                 and repeats this process for those types until 
        ///                 no additional types are discovered, adding only
        ///                 those that are unregsitered before continuing.
        ///                 There is a danger here that infinitely recursive
        ///                 KnownType and KnownTpye attribute values will
        ///                 cause this to hang indefinitely, but you would
        ///                 need to be very malevolant or just plain stupid
        ///                 to put that into place accidentally.
        /// </remarks>
        public void Register(Type type, bool recursive = true)
        {
            if (type == null) return;
            // A type already registered returns early and is not rescanned, even when the
            // recursive flag is set.
            if (IsRegistered(type)) return;
            // Touching the type forces its assembly to load.
            type.ToString();    //  will load assembly - needed for ui case
            if (recursive)
            {
                // The graph walk runs outside the lock; only the final adds are locked, so
                // concurrent callers may discover overlapping types.
                var types = GetUnregisteredTypesFor(type);
                lock (_syncObject)
                {
                    // The start type itself is included in the found set, so it is always added.
                    types.ForEach(t => KnownTypes.Add(t));
                }
            }
            else
            {
                lock (_syncObject)
                {
                    KnownTypes.Add(type);
                }
            }
        }
        /// <summary>
        /// Unregisters a given type with this binerer.
        /// </summary>
        public void Unregister(Type type)
        {
            lock (_syncObject)
            {
                KnownTypes.Remove(type);
            }
        }
        /// <summary>
        /// Filters a collection of fields down to those that represent serializable fields.
        /// </summary>
        private IEnumerable<FieldInfo> FilterToSerializableFields(IEnumerable<FieldInfo> fields)
        {
            if (fields == null) return null;
            return fields.Where(f => f != null)     //  no null fields in io/json/xml serialization
                .Where(f => f.IsPublic || f.IsDefined(typeof(DataMemberAttribute), false))  //  supported serialization protocol
                .Where(f => !f.IsStatic && !f.IsDefined(typeof(IgnoreDataMemberAttribute), true));    //  does not explicitly ignore serialization
        }
        /// <summary>
        /// Filters the collection of properties down to those that represent serialzable properties.
        /// </summary>
        private IEnumerable<PropertyInfo> FilterToSerializableProperties(IEnumerable<PropertyInfo> properties)
        {
            if (properties == null) return null;
            return properties.Where(p => p != null)     //  no null properties in io/json/xml serialization
                .Where(p => !p.IsDefined(typeof(IgnoreDataMemberAttribute), false));    //  does not exlicitly ignore serialization
        }
        /// <summary>
        /// Filters a collection of types into only those that are serializable.
        /// </summary>
        private IEnumerable<Type> FilterToSerializableTypes(IEnumerable<Type> types)
        {
            if (types == null) return null;
            return types.Where(t => t != null)      //  no null typess
                .Where(t => t.IsDefined(typeof(SerializableAttribute), false)); //  defined as serializable via attribute
        }
        private string GetTypeName(Type type)
        {
            if (type == null) return null;
            return type.ToString();
        }
        private string GetAssemblyName(Type type)
        {
            if (type == null) return null;
            // Uses the short assembly name only, leaving version and culture out.
            return type.Assembly.GetName().Name;
        }
        /// <summary>
        /// Gets all types for a given type through [KnownType(Type)] attribtues
        /// </summary>
        private IEnumerable<Type> GetKnownTypesFor(Type type)
        {
            // Returns null rather than empty when no KnownType attribute exists; Append skips null
            // sources.
            if (type == null || !type.IsDefined(typeof(KnownTypeAttribute))) return null;
            var types = new List<Type>();
            var attributes = type.GetCustomAttributes();
            foreach (var attr in attributes)
            {
                var t = (attr as KnownTypeAttribute)?.Type;
                if (t != null) types.Add(t);
            }
            return types;
        }
        /// <summary>
        /// Recursively gets all of the unregistered types for a given input type.
        /// </summary>
        /// <remarks>
        ///                 This supports resolve from the given type attribtues, fields, properties, etc.
        /// 
        ///                 Recursive registration takes all the given types and gets
        ///                 the following:
        ///                 1. others from attributes of the type
        ///                 2. others from nested types of the type
        ///                 3. others from conventionally serialized fields
        ///                 4. others from conventionally serialized properties
        ///                 and repeats this process for those types until 
        ///                 no additional types are discovered, adding only
        ///                 those that are unregsitered before continuing.
        ///                 There is a danger here that infinitely recursive
        ///                 KnownType and KnownTpye attribute values will
        ///                 cause this to hang indefinitely, but you would
        ///                 need to be very malevolant or just plain stupid
        ///                 to put that into place accidentally.
        /// </remarks>
        private IEnumerable<Type> GetUnregisteredTypesFor(Type type)
        {
            if (type == null) return null;
            var found = new HashSet<Type>();
            RecursivelyAddTypesFor(type, found);
            return found;
        }
        /// <summary>
        /// Recursivly searches from a starting type through its attributes, subtypes, and fields, and properties 
        /// for supporting types. This will be a IEnumerable includingt eh starting type and all all supporting
        /// types that have ever been registered. 
        /// </summary>
        private void RecursivelyAddTypesFor(Type type, ISet<Type> currentSet)
        {
            if (type == null) return;
            if (currentSet == null) return;
            // The visited set stops cycles, so a type that refers back to itself or an ancestor is
            // visited only once.
            if (currentSet.Contains(type)) return;      //  break the infinite loops
            currentSet.Add(type);
            var knownTypes = GetKnownTypesFor(type);
            var nestedTypes = type.GetNestedTypes(CommonFlags);
            var fieldTypes = FilterToSerializableFields(type.GetFields(CommonFlags))?.Select(p => p.FieldType);
            var propType = FilterToSerializableProperties(type.GetProperties(CommonFlags))?.Select(p => p.PropertyType);
            var map = Append(knownTypes, nestedTypes, fieldTypes, propType);
            // The filter applies only to discovered types; the starting type was added above
            // whether or not it is serializable.
            map = FilterToSerializableTypes(map);
            if (map == null) return;
            foreach (var t in map)
            {
                // Already registered types are not descended into, so their own dependencies are
                // not re-added.
                if (!IsRegistered(t)) RecursivelyAddTypesFor(t, currentSet);
            }
        }
        /// <summary>
        /// Appends an number of IEnumerable instances together, filtering out any null IEnumerables.
        /// </summary>
        private IEnumerable<T> Append<T>(params IEnumerable<T>[] enumerablesToJoin)
        {
            // Null inputs are skipped, and the result is enumerated lazily each time it is read.
            foreach (var enumerable in enumerablesToJoin.Where(e => e != null))
            {
                foreach (var t in enumerable) yield return t;
            }
        }
    }
}
