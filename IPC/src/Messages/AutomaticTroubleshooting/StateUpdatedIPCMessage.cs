/*
 * Carries an overall status together with a per-protocol status list. The public constructor and
 * the deserializing constructor both run Validate, so every instance holds a non-null, non-empty
 * list with no null entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics;
using CybeDex.Enums;

namespace IPC.Messages.AutomaticTroubleshooting
{
    [Serializable]
    [DataContract]
    public class StateUpdatedIpcMessage : Message
    {
        [DataMember]
        public Status Status { get; }

        [DataMember]
        private readonly List<Tuple<Protocol, Status>> _protocolStatuses;

		public StateUpdatedIpcMessage(Status status, IList<Tuple<Protocol, Status>> protocolStatuses)
		{
            Validate(protocolStatuses);
			Status = status;
		    // Copies the caller's list, so later changes to that list don't reach this message.
		    _protocolStatuses = protocolStatuses.ToList();
		}

		#region Serialization

		protected StateUpdatedIpcMessage(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

		    Status = info.GetValueStruct<Status>("Status");


		    // The deserialized list is kept as it is, without a copy, once it passes the same
		    // validation.
		    var protoStatuses = info.GetValue<List<Tuple<Protocol, Status>>>("ProtocolStatuses");
		    Validate(protoStatuses);
		    _protocolStatuses = protoStatuses;

		}

		[DataMember]
		public IReadOnlyList<Tuple<Protocol, Status>> ProtocolStatuses => _protocolStatuses;

		protected override void Serialize(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

            info.AddValue("Status", Status);
            // Writes a fresh copy of the list under "ProtocolStatuses", the key the deserializing
            // constructor reads.
            info.AddValue("ProtocolStatuses", _protocolStatuses.ToList());
		}

        /// <summary>
        /// Throws ArgumentNullException for a null list and ArgumentException for an empty list or
        /// a null entry. For example, a list holding one (Protocol, Status) tuple passes, while an
        /// empty list fails, even when it comes from a stream.
        /// </summary>
        private void Validate(IList<Tuple<Protocol, Status>> protocolStatuses)
        {

            if (protocolStatuses == null)
                throw new ArgumentNullException(nameof(protocolStatuses));

            if(protocolStatuses.Count <= 0)
                throw new ArgumentException("protocolStatuses must be non-empty", nameof(protocolStatuses));
            if(protocolStatuses.Any(p => p == null))
                throw new ArgumentException("protocolStatuses must not have any null elements", nameof(protocolStatuses));

        }
        #endregion
    }
}
