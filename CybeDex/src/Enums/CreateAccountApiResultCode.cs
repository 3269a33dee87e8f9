/*
 * Result codes for an account creation request, marked for data contract serialization.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
    /// <summary>
    /// Member order sets each numeric value, starting at zero for success.
    /// </summary>
    [DataContract]
    public enum CreateAccountApiResultCode
    {
        [EnumMember]
        AccountCreatedSuccessfully,
        [EnumMember]
        InvalidUsernameOrPassword,
        [EnumMember]
        AccountAlreadyExists,
        [EnumMember]
        UnknownServerError,
        [EnumMember]
        Unknown
    }
}
