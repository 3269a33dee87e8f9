using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	/// <summary>
	/// The Descriptions are readable labels, not member names.
	/// </summary>
	[DataContract]
	public enum NotificationPreferenceEnum
	{
		[EnumMember][Description("all")]
		NotifyAll,
		[EnumMember][Description("only connection failure")]
		NotifyConnectionFailures,
		[EnumMember][Description("never")]
		NotifyNone
	}
}
