using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// UnknownCredentials means credentials are present but not yet verified.
	/// </summary>
	[DataContract]
	public enum AuthenticationState
	{
		[EnumMember]
		NoCredentials,
		[EnumMember]
		ValidCredentials,
		[EnumMember]
		UnknownCredentials
	}
}
