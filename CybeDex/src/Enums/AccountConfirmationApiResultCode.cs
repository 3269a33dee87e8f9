/*
 * Lists the outcomes an account confirmation API call reports, serializable through data
 * contracts.
 */
namespace CybeDex.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum AccountConfirmationApiResultCode
    {
        /// <summary>
        /// Success is the first member, so it has value zero and is the default.
        /// </summary>
        [EnumMember]
        Success,

        [EnumMember]
        AuthenticationError,

        [EnumMember]
        UnknwonError
    }
}
