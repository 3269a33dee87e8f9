/*
 * Publishes a snapshot of connection state: status, country code, connection details, counts, an
 * id, an optional disconnect cause, an error and an IP address. The constructor stores its
 * arguments unchanged. Serialization splits the fields into two groups: State, ConnectionCounts
 * and ConnectionId are always written and read with required getters, while the other five are
 * written through AddValueIfNotNull and read through the OrNull getters.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Structs;

namespace IPC.Messages.Connections
{
	[Serializable]
	public class PublishConnectionStateIpcMessage : Message
	{
		public ConnectionState State { get; }
		public string CountryCode { get; }
		public ConnectionInfo? Connection { get; }
		public ConnectionCountInfo ConnectionCounts { get; }
		public int ConnectionId { get; }
		public FenlatecDisconnectCause? DisconnectCause { get; }
		public ConnectionError ConnectionError { get; }
		public string IpAddress { get; }

		public PublishConnectionStateIpcMessage(ConnectionState state, string countryCode, ConnectionInfo? connection, ConnectionCountInfo connectionCounts, int connectionId, FenlatecDisconnectCause? disconnectCause, ConnectionError connectionError, string ipAddress)
		{
			State = state;
			CountryCode = countryCode;
			Connection = connection;
			ConnectionCounts = connectionCounts;
			ConnectionId = connectionId;
			DisconnectCause = disconnectCause;
			ConnectionError = connectionError;
			IpAddress = ipAddress;
		}

		#region Serialization

		protected PublishConnectionStateIpcMessage(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			State = info.GetValueStruct<ConnectionState>("State");
			ConnectionCounts = info.GetValueStruct<ConnectionCountInfo>("ConnectionCounts");
			// GetInt32 is the standard SerializationInfo getter, so a missing "ConnectionId" key
			// throws instead of defaulting to zero.
			ConnectionId = info.GetInt32("ConnectionId");

			// These five reads mirror the conditional writes in Serialize; a field moved from one
			// group to the other must be moved in both places.
			Connection = info.GetValueStructOrNull<ConnectionInfo>("Connection");
			CountryCode = info.GetValueOrNull<string>("CountryCode");
			DisconnectCause = info.GetValueStructOrNull<FenlatecDisconnectCause>("DisconnectCause");
			ConnectionError = info.GetValueOrNull<ConnectionError>("ConnectionError");
			IpAddress = info.GetValueOrNull<string>("IpAddress");
		}

		protected override void Serialize(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			info.AddValue("State", State);
			info.AddValue("ConnectionCounts", ConnectionCounts);
			info.AddValue("ConnectionId", ConnectionId);

			// Each key here must match one read in the deserializing constructor by its exact
			// name.
			info.AddValueIfNotNull("Connection", Connection);
			info.AddValueIfNotNull("CountryCode", CountryCode);
			info.AddValueIfNotNull("DisconnectCause", DisconnectCause);
			info.AddValueIfNotNull("ConnectionError", ConnectionError);
			info.AddValueIfNotNull("IpAddress", IpAddress);
		}

		#endregion
	}
}
