/*
 * Turns raw OpenVPN error numbers into OpenVpnErrorCode and groups those codes into the coarser
 * ConnectionErrorType.
 */
using System;
using WelleRo.Utilities;

namespace CybeDex.Enums
{
    public static class OpenVpnErrorCodeExtensions
    {
        /// <summary>
        /// A direct cast of the number, with UnknownError as the catch fallback.
        /// </summary>
        public static OpenVpnErrorCode ToOpenVpnErrorCode(this int errorCode)
        {
            try
            {
                return (OpenVpnErrorCode)errorCode;
            }
            catch (Exception)
            {
                return OpenVpnErrorCode.UnknownError;
            }
        }

        /// <summary>
        /// The two authentication codes become AuthenticationFailure, slow bandwidth and server
        /// inactivity become NetworkError, InternetUnreachable becomes ServerUnreachable, and both
        /// OmiSocketReadError and OMIServerClosedConnection become LocalProcessError.
        /// </summary>
        public static ConnectionErrorType ToConnectionErrorType(this OpenVpnErrorCode openVpnErrorCode)
        {
            switch (openVpnErrorCode)
            {
                case OpenVpnErrorCode.AuthenticationFailure:
                case OpenVpnErrorCode.OmiAuthReadFailure:
                    return ConnectionErrorType.AuthenticationFailure;
                case OpenVpnErrorCode.SlowBandwidth:
                case OpenVpnErrorCode.ServerInactivityTimeout:
                    return ConnectionErrorType.NetworkError;
                case OpenVpnErrorCode.InternetUnreachable:
                    return ConnectionErrorType.ServerUnreachable;
                case OpenVpnErrorCode.OmiSocketReadError:
                    return ConnectionErrorType.LocalProcessError;
                case OpenVpnErrorCode.OMIServerClosedConnection:
                    return ConnectionErrorType.LocalProcessError;   
                // Any code not listed above, UnknownError included, ends here.
                default:
                    return ConnectionErrorType.UnknownError;
            }
        }
    }
}
