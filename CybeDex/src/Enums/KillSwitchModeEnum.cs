using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// The Description strings are the short mode names.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum KillSwitchModeEnum
	{
		[DataMember][Description("Application")][EnumMember]
		ApplicationMode,
		[DataMember][Description("System")][EnumMember]
		SystemMode,
		[DataMember][Description("Off")][EnumMember]
		Off,
		// Other names the client and service use for system mode: on whether or not the app runs.
		[Description("System")]
		Always = SystemMode,
		[Description("System")]
		AlwaysOn = SystemMode,
		[Description("System")]
		NonInteruptedByUser = SystemMode
	}
}
