/*
 * Result codes for a confirmation email request, marked for data contract serialization.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
    /// <summary>
    /// Member order sets each numeric value, starting at zero for success.
    /// </summary>
    [DataContract]
    public enum SendConfirmationEmailApiResultCode
    {
        [EnumMember]
        ConfirmationEmailSentSuccessfully,
        [EnumMember]
        AccountAlreadyConfirmed,
        [EnumMember]
        AccountNotFound,
        [EnumMember]
        UnknownServerError,
        [EnumMember]
        Unknown
    }
}
