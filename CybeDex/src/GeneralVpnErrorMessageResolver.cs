using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex
{
    /// <summary>
    /// Reads a code as a general error of the service, one no connector reported. No text: the
    /// client words these codes itself.
    /// </summary>
    public class GeneralVpnErrorMessageResolver : IErrorMessageResolver
    {
        public string ResolveErrorCode(int errorCode)
        {
            return null;
        }

        public ConnectionErrorType ResolveConnectionErrorType(int errorCode)
        {
            return ((GeneralVpnErrorCode)errorCode).ToConnectionErrorType();
        }
    }
}
