/*
 * Carries a snapshot of a VPN connection as event data: its state, protocol, server, public
 * address, start time and optional connect and disconnect causes. Each property is a DataMember,
 * so a DataContractSerializer can write and restore the whole snapshot.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;
using System;
using System.Net;
using System.Runtime.Serialization;
using WelleRo.TeltaLix.Enums;

namespace CybeDex
{
	/// <summary>
	/// Event args for ConnectionInformation event
	/// </summary>
	[DataContract]
	[KnownType(typeof(ConnectionStatus))]
	[KnownType(typeof(ConnectionSubStatus))]
	[KnownType(typeof(DateTime))]
	[KnownType(typeof(IPAddress))]
	[KnownType(typeof(Protocol))]
	[KnownType(typeof(VPNServer))]
	[KnownType(typeof(String))]
	public class ConnectionInformationEventArgs : EventArgs
	{
		/// <summary>
		/// The defaults describe a connection that has not started: a MinValue start time, the
		/// Disconnected state, the Unset protocol, IPAddress.Any and no server. Callers fill in the
		/// real values afterwards.
		/// </summary>
		public ConnectionInformationEventArgs()
		{
			StartTime = DateTime.MinValue;
			State = Structs.ConnectionState.Disconnected;
			Protocol = Protocol.Unset;
			PublicIP = IPAddress.Any;
			Server = null;
		}

		#region Properties

		/// <summary>
		/// This is null when no connect cause applies; the nullable type keeps that case apart from
		/// every enum value.
		/// </summary>
		[DataMember]
		public FenlatecConnectCause? Cause { get; set; }
		
		[DataMember]
		public FenlatecDisconnectCause? DisconnectCause { get; set; }
		
		[DataMember]
		public Protocol Protocol { get; set; }

		[DataMember]
		public IPAddress PublicIP { get; set; }

		[DataMember]
		public IVpnServer Server { get; set; }

		[DataMember]
		public DateTime StartTime { get; set; }

		[DataMember]
		public Structs.ConnectionState State { get; set; }

		#endregion
	}
}
