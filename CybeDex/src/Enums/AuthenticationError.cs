/*
 * Data-contract reasons that authentication fails; Unknown is last, so a reason added before it
 * shifts its value.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	[DataContract]
	public enum AuthenticationError
	{
		[EnumMember]
		InvalidCredentials,
		[EnumMember]
		ServerUnreachable,
		[EnumMember]
		AccountUnconfirmed,
		[EnumMember]
		AccountFraudLocked,
		[EnumMember]
		MobileOnly,
		[EnumMember]
		ExpiredAccount,
		[EnumMember]
		Unknown
	}
}
