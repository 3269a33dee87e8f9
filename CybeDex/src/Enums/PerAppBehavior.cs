/*
 * Serializable per-application VPN behaviours, Default=0 through All=6; each Description is a
 * lower-case phrase except AutoConnectVPN, whose Description is its own name.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	[Serializable]
	[DataContract]
	public enum PerAppBehavior
	{
		[DataMember]
		[EnumMember]
		[Description("default")]
		Default,
		[DataMember]
		[EnumMember]
		[Description("bypass vpn")]
		BypassVpn,
		[DataMember]
		[EnumMember]
		[Description("vpn preferred")]
		VpnPreferred,
		[DataMember]
		[EnumMember]
		[Description("vpn required")]
		VpnRequired,
        [DataMember]
        [EnumMember]
        [Description("AutoConnectVPN")]
        AutoConnectVPN,
        [DataMember]
        [EnumMember]
        [Description("not installed")]
        NotInstalled,
        [DataMember]
        [EnumMember]
        [Description("all")]
        All,
        // Other names the client and service use for the members above.
        [Description("default")]
        None = Default,
        /// <summary>
        /// Bypass shares BypassVpn's value (1), and None shares Default's (0), so comparisons treat
        /// each pair as the same value.
        /// </summary>
        [Description("bypass vpn")]
        Bypass = BypassVpn
    }
}
