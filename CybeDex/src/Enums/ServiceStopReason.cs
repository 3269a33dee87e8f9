/*
 * Data-contract reason the service stopped: OSShutdown (0) or SCM (1).
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	[DataContract]
	public enum ServiceStopReason
	{
		[EnumMember]
		OSShutdown,
		[EnumMember]
		SCM
	}
}
