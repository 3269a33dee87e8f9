/*
 * Lists the credential states a client can be in, as serializable data-contract values.
 */
using System.Runtime.Serialization;

namespace IPC
{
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
