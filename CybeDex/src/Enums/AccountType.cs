/*
 * Data-contract enum of the two account types, TeltaLix and Eltenia.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	[DataContract]
	public enum AccountType
	{
		[EnumMember]
		TeltaLix,
		[EnumMember]
		Eltenia
	}
}
