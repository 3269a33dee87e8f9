/*
 * Notification settings NotifyAll=0, NotifyConnectionFailures=1 and NotifyNone=2, with Description
 * text for display; the trailing names are aliases.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	[DataContract]
	public enum NotificationPreferenceEnum
	{
		[EnumMember][Description("all")]
		NotifyAll,
		[EnumMember][Description("only connection failure")]
		NotifyConnectionFailures,
		[EnumMember][Description("never")]
		NotifyNone,
		// Other names the client uses for the members above.
		[Description("all")]
		Always = NotifyAll,
		/// <summary>
		/// FirstRun and Always both equal NotifyAll (0), so once stored they cannot be told apart
		/// from it.
		/// </summary>
		[Description("all")]
		FirstRun = NotifyAll,
		[Description("only connection failure")]
		KillSwitchOnly = NotifyConnectionFailures,
		[Description("never")]
		Disabled = NotifyNone,
		[Description("never")]
		Off = NotifyNone
	}
}
