/*
 * Account tiers, numbered Free=0 through Premier=3, each with a Description that gives its display
 * name.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	public enum AccountLevel
	{
		[Description("Free")][EnumMember]
		Free,
		[Description("Basic")][EnumMember]
		Basic,
		[Description("Pro")][EnumMember]
		Pro,
		[Description("Premier")][EnumMember]
		Premier
	}
}
