/*
 * Converts a login outcome into the matching SutResult, so a token response can report why the
 * underlying login failed.
 */
using System.Diagnostics.CodeAnalysis;

using IPC.Messages.Account;

namespace IPC.Messages
{
    public static class SutResultExtensions
    {
        [SuppressMessage("SA1600", "SA1600: Elements should be documented.", Justification = "Reviewed. Suppression is OK here.")]
        public static SutResult From(LoginResponseIpcMessage.LoginResult loginResult)
        {
            // InvalidCredentials and Success map to the values of the same name, and
            // NoResponseFromServer becomes NetworkFailure. Any other login result, including
            // values added to LoginResult later, falls through to UnknownFailure.
            switch (loginResult)
            {
                case LoginResponseIpcMessage.LoginResult.InvalidCredentials:
                    return SutResult.InvalidCredentials;
                case LoginResponseIpcMessage.LoginResult.NoResponseFromServer:
                    return SutResult.NetworkFailure;
                case LoginResponseIpcMessage.LoginResult.Success:
                    return SutResult.Success;
                default:
                    return SutResult.UnknownFailure;
            }
        }
    }
}
