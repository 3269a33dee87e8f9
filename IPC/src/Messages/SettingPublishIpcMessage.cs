/*
 * Adds a value of type T to a setting message, on top of the setting name kept by
 * SettingRequestIpcMessage<T>. Base state is serialized and read first, then Value.
 */
using System;
using System.Runtime.Serialization;
using WelleRo.Utilities;

namespace IPC.Messages
{
    [Serializable]
    [DataContract]
    public class SettingPublishIpcMessage<T> : SettingRequestIpcMessage<T>
    {
        private readonly T _value;
        [DataMember]
        public T Value => this._value;

        public SettingPublishIpcMessage(string setting, T value) : base(setting)
        {
            this._value = value;
        }

        #region Serialization

        protected SettingPublishIpcMessage(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            try
            {
                // SerializationInfo.GetValue throws SerializationException for a missing key,
                // which happens when Serialize skipped a null Value. The catch turns that into
                // default(T), so a null value round-trips as null.
                this._value = (T)info.GetValue("Value", typeof(T));
            }
            catch (SerializationException)
            {
                this._value = default(T);
            }
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            base.Serialize(info, context);
            info.AddValueIfNotNull("Value", this.Value);
        }

        #endregion
    }
}
