/*
 * Management-interface reply status, with SUCCESS and FAILURE as the match text.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	public enum OpenVpnOmiCommandResponses
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		[Description("SUCCESS")]
		Success,
		[EnumMember]
		[Description("FAILURE")]
		Failure
	}
}
