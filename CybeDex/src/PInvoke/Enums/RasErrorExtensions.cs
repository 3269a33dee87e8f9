/*
 * Turns raw integer dial-up error codes into RASError values and then into the program's coarse
 * error categories. A failed or dropped connection can then be reported by kind rather than by
 * number.
 */
using CybeDex.Enums;

namespace CybeDex.PInvoke.Enums
{
    public static class RasErrorExtensions
    {
        /// <summary>
        /// The cast keeps codes RASError does not name.
        /// </summary>
        public static RASError ToRasError(this int errorCode)
        {
            // An int that no RASError member names passes through unchanged. It later reaches the
            // default case of ToConnectionErrorType and becomes UnknownError.
            return (RASError)errorCode;
        }

        /// <summary>
        /// Groups dial-up errors into user-facing categories; any unlisted code becomes
        /// UnknownError.
        /// </summary>
        public static ConnectionErrorType ToConnectionErrorType(this RASError rasError)
        {
            switch (rasError)
            {
                case RASError.SUCCESS:
                    return ConnectionErrorType.Success;
                case RASError.ERROR_AUTHENTICATION_FAILURE:
                case RASError.ERROR_EAP_E_USER_NAME_PASSWORD_REJECTED:
                case RASError.ERROR_ACCT_DISABLED:
                case RASError.ERROR_ACCT_EXPIRED:
                case RASError.ERROR_PASSWD_EXPIRED:
                case RASError.ERROR_NO_DIALIN_PERMISSION:
                    return ConnectionErrorType.AuthenticationFailure;
                // Timeouts, refusals and an unresolvable server name are all reported as the
                // server being unreachable, not as a local network fault.
                case RASError.ERROR_SERVER_NOT_RESPONDING:
                case RASError.ERROR_REQUEST_TIMEOUT:
                case RASError.ERROR_VPN_TIMEOUT:
                case RASError.ERROR_VPN_REFUSED:
                case RASError.ERROR_CONNECTION_REJECT:
                case RASError.ERROR_DNSNAME_NOT_RESOLVABLE:
                    return ConnectionErrorType.ServerUnreachable;
                // Dropped or idle-timed-out links are NetworkError. Drops started by the far end
                // are kept apart as RemoteDisconnect, and drops the user asked for as
                // UserInitiated.
                case RASError.ERROR_LINK_FAILURE:
                case RASError.ERROR_IDLE_TIMEOUT:
                case RASError.ERROR_PORT_DISCONNECTED:
                case RASError.ERROR_DISCONNECTION:
                    return ConnectionErrorType.NetworkError;
                case RASError.ERROR_REMOTE_DISCONNECTION:
                case RASError.ERROR_PPP_REMOTE_TERMINATED:
                case RASError.ERROR_VPN_DISCONNECT:
                    return ConnectionErrorType.RemoteDisconnect;
                case RASError.ERROR_USER_DISCONNECTION:
                case RASError.ERROR_USER_LOGOFF:
                    return ConnectionErrorType.UserInitiated;
                // Hibernation and suspension get their own category, so a drop caused by the power
                // state is not shown as a network or server fault.
                case RASError.ERROR_HIBERNATION:
                case RASError.ERROR_SYSTEM_SUSPENDED:
                    return ConnectionErrorType.PowerStateError;
                // A RAS manager service that cannot start or has stopped, and a phonebook entry
                // that cannot be found, count as local process errors.
                case RASError.ERROR_RASMAN_CANNOT_INITIALIZE:
                case RASError.ERROR_RASMAN_SERVICE_STOPPED:
                case RASError.ERROR_CANNOT_FIND_PHONEBOOK_ENTRY:
                    return ConnectionErrorType.LocalProcessError;
                default:
                    return ConnectionErrorType.UnknownError;
            }
        }
    }
}
