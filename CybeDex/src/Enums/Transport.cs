/*
 * Serializable transport protocol, UDP (0) or TCP (1), each with a lower-case Description.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	[Serializable]
	[DataContract]
	public enum Transport
	{
		[DataMember][EnumMember][Description("udp")] UDP,
		[DataMember][EnumMember][Description("tcp")] TCP
	}
}
