/*
 * Manager lifecycle states 0–3, from Connecting to Disconnected.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	public enum OpenVpnManagerStates
	{
		[EnumMember]
		Connecting,
		[EnumMember]
		Connected,
		[EnumMember]
		Disconnecting,
		[EnumMember]
		Disconnected
	}
}
