/*
 * Collapses a general VPN error code into ConnectionErrorType: timeout and network errors both
 * become NetworkError, a power state change becomes PowerStateError, and every other code,
 * including any added later, becomes UnknownError.
 */
namespace CybeDex.Enums
{
    public static class GeneralVpnErrorCodeExtensions
    {
        public static ConnectionErrorType ToConnectionErrorType(this GeneralVpnErrorCode generalVpnErrorCode)
        {
            switch (generalVpnErrorCode)
            {
                case GeneralVpnErrorCode.TimeoutError:
                case GeneralVpnErrorCode.NetworkError:
                    return ConnectionErrorType.NetworkError;
                case GeneralVpnErrorCode.PowerStateChange:
                    return ConnectionErrorType.PowerStateError;
                default:
                    return ConnectionErrorType.UnknownError;
            }
        }
    }
}
