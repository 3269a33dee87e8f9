/*
 * Requests per-app information or reports an update, in one of three shapes: a copied list of
 * ApplicationItemInfo, an empty request with no list (shared as the static Request), or just the
 * Updated flag. The list is exposed read-only through PerApps. Both fields travel through
 * Serialize and the protected deserialization constructor.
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
    public class PerAppRequestIpcMessage : Message
    {
        [DataMember]
        private readonly List<ApplicationItemInfo> _apps;
        [DataMember]
        public bool _updated;
        [IgnoreDataMember]
        public IReadOnlyList<ApplicationItemInfo> PerApps => _apps;
        [IgnoreDataMember]
        public bool Updated => _updated;

        public PerAppRequestIpcMessage(IEnumerable<ApplicationItemInfo> apps)
        {
            // ToList copies the input, so later changes to the caller's sequence are not seen. A
            // null sequence stays null, and unlike the response message an empty list is accepted.
            _apps = apps?.ToList();
        }

        public PerAppRequestIpcMessage()
        {
            _apps = null;
        }

        public PerAppRequestIpcMessage(bool updated)
        {
            _updated = updated;
        }

        [IgnoreDataMember]
        public static PerAppRequestIpcMessage Request = new PerAppRequestIpcMessage();

        #region Serialization
        protected PerAppRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            _apps = info.GetValueOrNull<List<ApplicationItemInfo>>("_apps");
            // GetBoolean needs the key to be present. Serialize supplies it every time, because a
            // boxed bool is never null and so AddValueIfNotNull adds it.
            _updated = info.GetBoolean("_updated");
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
