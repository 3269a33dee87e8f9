using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CybeDex
{
    /// <summary>
    /// A dictionary that serializers can rebuild in a derived type: it adds the constructor
    /// ISerializable deserialization calls.
    /// </summary>
    [Serializable]
    public class DictionarySerializationAid<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public DictionarySerializationAid()
        {
        }

        protected DictionarySerializationAid(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
