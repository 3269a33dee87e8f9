using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex
{
    /// <summary>
    /// Reads a code as an OpenVPN error. No text: the client words these codes itself.
    /// </summary>
    public class OpenVpnErrorMessageResolver : IErrorMessageResolver
    {
        public string ResolveErrorCode(int errorCode)
        {
            return null;
        }

        public ConnectionErrorType ResolveConnectionErrorType(int errorCode)
        {
            return errorCode.ToOpenVpnErrorCode().ToConnectionErrorType();
        }
    }
}
