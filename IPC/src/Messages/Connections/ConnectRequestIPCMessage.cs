/*
 * Requests a connection with a cause and, optionally, a protocol and a server. Cause is always
 * serialized. Protocol and Server are written through AddValueIfNotNull and read through
 * GetValueStructOrNull, so these keys must stay paired in both name and nullability.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using Catel.IoC;
using JaltaVan.Messaging.Messages;
using WelleRo;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Structs;

namespace IPC.Messages.Connections
{
	[Serializable]
	[DataContract]
	public class ConnectRequestIpcMessage : Message
	{
		[DataMember]
		public FenlatecConnectCause Cause { get; private set; }

		[DataMember]
		public Protocol? Protocol { get; }
		[DataMember]
		public VpnServerInfo? Server { get; }

		public ConnectRequestIpcMessage(FenlatecConnectCause connectCause, CancellationToken token, Protocol? protocol = null, VpnServerInfo? server = null)
		{
		    Cause = connectCause;
            Protocol = protocol;
			Server = server;
		}

		#region Serialization

		protected ConnectRequestIpcMessage(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			// Cause is read with the required GetValueStruct getter; the other two use the OrNull
			// readers that match their conditional writes.
			Cause = info.GetValueStruct<FenlatecConnectCause>("Cause");
			Protocol = info.GetValueStructOrNull<Protocol>("Protocol");
			Server = info.GetValueStructOrNull<VpnServerInfo>("Server");
		}

		protected override void Serialize(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			info.AddValue("Cause", Cause);
			 
			info.AddValueIfNotNull("Protocol", Protocol);
			info.AddValueIfNotNull("Server", Server);
		}

		#endregion
	}
}
