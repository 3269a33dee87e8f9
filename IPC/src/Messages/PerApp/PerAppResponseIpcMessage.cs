/*
 * Returns per-app information as a list of ApplicationItemInfo, or only an Updated flag. The list
 * form keeps the rule that the list is either null or non-empty. That rule is checked both when
 * the message is built and when it is read back from serialization, so a receiver never sees an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaltaVan;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex.Structs;

namespace IPC.Messages.PerApp
{
    [Serializable]
    [DataContract]
    public class PerAppResponseIpcMessage : Message
    {
        [DataMember]
        private readonly List<ApplicationItemInfo> _apps;
        [DataMember]
        public bool _updated;

        [IgnoreDataMember]
        public IReadOnlyList<ApplicationItemInfo> PerApps => _apps;
        
        [IgnoreDataMember]
        public bool Updated => _updated;

        public PerAppResponseIpcMessage(IEnumerable<ApplicationItemInfo> apps)
        {
            _apps = apps?.ToList();

            // Example: an empty array becomes a zero-count list and throws ArgumentException,
            // while null passes and PerApps stays null.
            if (this.PerApps != null && this.PerApps.Count <= 0)
                throw new ArgumentException("apps", "apps must be non-empty or null");
        }

        public PerAppResponseIpcMessage(bool updated)
        {
            // This form leaves _apps null, which Serialize then omits.
            _updated = updated;
        }

        #region Serialization
        protected PerAppResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            _apps = info.GetValueOrNull<List<ApplicationItemInfo>>("_apps");
            _updated = info.GetBoolean("_updated");

            // Same rule as the constructor, raised as SerializationException so that a zero-length
            // list written elsewhere fails on read.
            if (this.PerApps != null && this.PerApps.Count <= 0)
                throw new SerializationException("Servers must be non-empty or null");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            info.AddValueIfNotNull("_apps", _apps);
            info.AddValueIfNotNull("_updated", _updated);
        }
        #endregion
    }
}
