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
		SystemMode
	}
}
