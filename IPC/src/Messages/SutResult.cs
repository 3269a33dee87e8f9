/*
 * Outcome codes for a token request; UnknownFailure is 0, so default(SutResult) is a failure.
 */
using System.Diagnostics.CodeAnalysis;

namespace IPC.Messages
{
    [SuppressMessage("SA1600", "SA1600: Elements should be documented.", Justification = "Reviewed. Suppression is OK here.")]
    public enum SutResult
    {
        UnknownFailure = 0,
        InvalidCredentials = 1,
        NetworkFailure = 2,
        Success = 64
    }
}
