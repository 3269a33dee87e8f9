/*
 * States of an OpenVPN connection. The Descriptions match the upper-case state names in OpenVPN
 * management-interface STATE messages.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	public enum OpenVpnConnectionState
	{
		[EnumMember]
		[Description("CONNECTING")]
		Connecting,
		[EnumMember]
		[Description("WAIT")]
		Wait,
		[EnumMember]
		[Description("AUTH")]
		Auth,
		[EnumMember]
		[Description("GET_CONFIG")]
		GetConfig,
		[EnumMember]
		[Description("ASSIGN_IP")]
		AssignIP,
		[EnumMember]
		[Description("ADD_ROUTES")]
		AddRoutes,
		[EnumMember]
		[Description("CONNECTED")]
		Connected,
		[EnumMember]
		[Description("RECONNECTING")]
		Reconnecting,
		[EnumMember]
		[Description("EXITING")]
		Exiting,
		/// <summary>
		/// Disconnecting, Disconnected and Unknown have no Description, so a lookup by state text
		/// finds none of them.
		/// </summary>
		[EnumMember]
		Disconnecting,
		[EnumMember]
		Disconnected,
		[EnumMember]
		Unknown
	}
}
