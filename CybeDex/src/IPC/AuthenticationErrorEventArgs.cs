/*
 * Carries one authentication failure reason as a serializable data contract, so it can cross a
 * serialization boundary.
 */
using CybeDex.Enums;
using System.Runtime.Serialization;

namespace IPC
{
    [DataContract]
    public class AuthenticationErrorEventArgs
    {
        [DataMember]
        public AuthenticationError Error { get; set; }

        /// <summary>
        /// Leaves Error as Unknown rather than the enum's first value, InvalidCredentials.
        /// </summary>
        public AuthenticationErrorEventArgs() {
            Error = AuthenticationError.Unknown;
        }
        public AuthenticationErrorEventArgs(AuthenticationError error)
        {
            Error = error;
        }
    }
}
