/*
 * Reports a move between two authentication states, carrying both so a receiver can react to the
 * change itself.
 */
using CybeDex.Enums;
using System.Runtime.Serialization;

namespace IPC
{
    [DataContract]
    public class AuthenticationStateEventArgs
    {
        [DataMember]
        public AuthenticationState OldState { get; set; }
        [DataMember]
        public AuthenticationState NewState { get; set; }

        /// <summary>
        /// Both states are required, since no parameterless constructor is declared.
        /// </summary>
        public AuthenticationStateEventArgs(AuthenticationState oldState, AuthenticationState newState)
        {
            OldState = oldState;
            NewState = newState;
        }
    }
}
