/*
 * Server categories Test=0 through Plus=4, each with a lower-case Description.
 */
using System.ComponentModel;

namespace CybeDex.Enums
{
	public enum ServerType
	{
		[Description("test")]
		Test,
		[Description("public")]
		Public,
		[Description("private")]
		Private,
		[Description("failover")]
		Failover,
		[Description("plus")]
		Plus
	}
}
