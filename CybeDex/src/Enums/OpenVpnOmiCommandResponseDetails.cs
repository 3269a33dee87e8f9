/*
 * Detail texts in OpenVPN management-interface replies; each Description is the literal text that
 * follows SUCCESS:, and Unknown (0) has none.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	public enum OpenVpnOmiCommandResponseDetails
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		[Description("real-time log notification set to ON")]
		RealTimeLogNotificationOn,
		[EnumMember]
		[Description("real-time log notification set to OFF")]
		RealTimeLogNotificationOff,
		[EnumMember]
		[Description("real-time state notification set to ON")]
		RealTimeStateNotificationOn,
		[EnumMember]
		[Description("real-time state notification set to OFF")]
		RealTimeStateNotificationOff,
		/// <summary>
		/// The quoted 'Auth' matches the realm name sent by the AuthUsername and AuthPassword
		/// commands, so these replies confirm that those commands were accepted.
		/// </summary>
		[EnumMember]
		[Description("'Auth' username entered, but not yet verified")]
		UsernameEnteredNotVerified,
		[EnumMember]
		[Description("'Auth' password entered, but not yet verified")]
		PasswordEnteredNotVerified,
		[EnumMember]
		[Description("verb level changed")]
		VerbLevelChanged,
		[EnumMember]
		[Description("hold release succeeded")]
		HoldReleaseSucceeded
	}
}
