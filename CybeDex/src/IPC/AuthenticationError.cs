/*
 * Names the ways an authentication attempt can fail, as data-contract enum values.
 */
using System.Runtime.Serialization;

namespace IPC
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
        AccountLocked,
        /// <summary>
        /// Fallback used when no specific failure reason is given.
        /// </summary>
        [EnumMember]
        Unknown,
    }
}
