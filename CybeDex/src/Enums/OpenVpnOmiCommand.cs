/*
 * Commands for OpenVPN's management interface; each Description is the command text, and text
 * containing {0} is a format string that needs one argument.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	public enum OpenVpnOmiCommand
	{
		[EnumMember]
		Invalid,
		[EnumMember]
		[Description("log on all")]
		EnableLoggingWithHistory,
		[EnumMember]
		[Description("log on")]
		EnableLogging,
		[EnumMember]
		[Description("log off")]
		DisableLogging,
		[EnumMember]
		[Description("state on all")]
		EnableStateNotificationsWithHistory,
		[EnumMember]
		[Description("state on")]
		EnableStateNotifications,
		[EnumMember]
		[Description("state off")]
		DisableStateNotifications,
		/// <summary>
		/// Formatting this text with 4 gives "verb 4"; Invalid, at 0, has no command text.
		/// </summary>
		[EnumMember]
		[Description("verb {0}")]
		SetLoggingVerbosity,
		[EnumMember]
		[Description("signal {0}")]
		SendSignal,
		[EnumMember]
		[Description("hold release")]
		ReleaseHold,
		[EnumMember]
		[Description("username Auth {0}")]
		AuthUsername,
		[EnumMember]
		[Description("password Auth {0}")]
		AuthPassword
	}
}
