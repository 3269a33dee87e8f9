/*
 * Health levels Healthy=0, Degraded=1 and Critical=2; Good and Normal alias Healthy, and all three
 * carry the Description HEALTHY.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CybeDex.Enums
{
	[Serializable]
	[DataContract]
	public enum HealthStatus
	{
		[DataMember][EnumMember] [Description("HEALTHY")] Healthy,
		[DataMember][EnumMember] [Description("DEGRADED")] Degraded,
		[DataMember][EnumMember] [Description("CRITICAL")] Critical,
		[Description("HEALTHY")] Good = Healthy,
		[Description("HEALTHY")] Normal = Healthy
	}
}
