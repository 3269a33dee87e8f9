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
		UnknownCredentials,
		[EnumMember]
		Connected,
		// Other names the service uses for the members above.
		Unauthenticated = NoCredentials,
		NotAuthenticated = NoCredentials,
		Authenticated = ValidCredentials
	}
}
