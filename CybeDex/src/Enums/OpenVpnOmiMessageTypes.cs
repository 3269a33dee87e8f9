/*
 * Kinds of real-time OpenVPN management messages; each Description is the tag after '>' on a line
 * such as >STATE:..., and Unknown has none.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	public enum OpenVpnOmiMessageTypes
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		[Description("BYTECOUNT")]
		ByteCount,
		[EnumMember]
		[Description("ECHO")]
		Echo,
		[EnumMember]
		[Description("FATAL")]
		Fatal,
		[EnumMember]
		[Description("HOLD")]
		Hold,
		[EnumMember]
		[Description("INFO")]
		Info,
		[EnumMember]
		[Description("LOG")]
		Log,
		[EnumMember]
		[Description("NEED-OK")]
		NeedOk,
		[EnumMember]
		[Description("NEED-STR")]
		NeedStr,
		[EnumMember]
		[Description("PASSWORD")]
		Password,
		[EnumMember]
		[Description("STATE")]
		State
	}
}
