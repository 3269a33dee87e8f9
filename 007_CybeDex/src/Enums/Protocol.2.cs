using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	/// <summary>
	/// Values are explicit and 2 is unused, so keep numbers fixed when adding members. Unset is -1,
	/// not 0.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum Protocol
	{
		[EnumMember]
		Unset = -1,
		[EnumMember]
		[Description("IKEv2")]
		IKEv2 = 1,
		[EnumMember]
		[Description("OpenVPN-256")]
		OpenVPN256 = 3,
		[EnumMember]
		[Description("Chameleon")]
		Chameleon = 4,
		[EnumMember]
		[Description("Chameleon:v2")]
		Chameleon2 = 5,
		[EnumMember]
		[Description("Chameleon:v3")]
		Chameleon3 = 6,
		[EnumMember]
		[Description("WireGuard")]
		WireGuard = 7
	}
}
