/*
 * Maps OpenVpnManagerStates onto ConnectionStatus one-for-one for Connecting, Connected,
 * Disconnecting and Disconnected.
 */
using WelleRo.Utilities;

namespace CybeDex.Enums
{
    public static class OpenVpnManagerStatesExtensions {

        public static ConnectionStatus ToConnectionStatus(this OpenVpnManagerStates state) {
            switch (state)
            {
                case OpenVpnManagerStates.Connecting:
                    return ConnectionStatus.Connecting;
                case OpenVpnManagerStates.Connected:
                    return ConnectionStatus.Connected;
                case OpenVpnManagerStates.Disconnecting:
                    return ConnectionStatus.Disconnecting;
                case OpenVpnManagerStates.Disconnected:
                    return ConnectionStatus.Disconnected;
                // Any other manager state reads as Disconnected rather than throwing, so this
                // method returns a status for every input.
                default:
                    return ConnectionStatus.Disconnected;
            }
        }
    }
}
