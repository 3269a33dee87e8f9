/*
 * Data-contract connection states, Disconnected=0 through Authenticating=8; the upper-case and
 * other trailing names are aliases of these values.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	[DataContract]
	public enum ConnectionStatus
	{
		[EnumMember]
		Disconnected,
		[EnumMember]
		Preconnecting,
		[EnumMember]
		Connecting,
		[EnumMember]
		Disconnecting,
		[EnumMember]
		Connected,
		[EnumMember]
		OptimizingMtu,
		[EnumMember]
		Reconnecting,
		[EnumMember]
		Restoring,
		[EnumMember]
		Authenticating,
		// Other names the client and service use for the members above.
		DISCONNECTED = Disconnected,
		CONNECTING = Connecting,
		/// <summary>
		/// TransitioningToConnect equals Connecting (2), so a switch cannot list both as separate
		/// cases.
		/// </summary>
		TransitioningToConnect = Connecting,
		DISCONNECTING = Disconnecting,
		CONNECTED = Connected,
		Connect = Connected,
		OptimizeMtu = OptimizingMtu,
		OptimizeMtuInProgress = OptimizingMtu
	}
}
