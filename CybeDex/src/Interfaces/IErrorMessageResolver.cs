using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// Turns one source's raw error code into its text and its kind of failure.
    /// </summary>
    public interface IErrorMessageResolver
    {
        string ResolveErrorCode(int errorCode);
        ConnectionErrorType ResolveConnectionErrorType(int errorCode);
    }
}
