/*
 * Parses an upper-case OpenVPN state name into OpenVpnConnectionState.
 */
using System;
using WelleRo.Utilities;

namespace CybeDex.Enums
{
    public static class OpenVpnConnectionStateExtensions
    {
        public static OpenVpnConnectionState ToOpenVpnConnectionState(this string state) {
            // The string switch is an exact, case-sensitive match: "CONNECTED" maps to Connected,
            // while "connected" or " CONNECTED" falls to the default branch.
            switch (state)
            {
                case "CONNECTING":
                    return OpenVpnConnectionState.Connecting;
                case "WAIT":
                    return OpenVpnConnectionState.Wait;
                case "AUTH":
                    return OpenVpnConnectionState.Auth;
                case "GET_CONFIG":
                    return OpenVpnConnectionState.GetConfig;
                case "ASSIGN_IP":
                    return OpenVpnConnectionState.AssignIP;
                case "ADD_ROUTES":
                    return OpenVpnConnectionState.AddRoutes;
                case "CONNECTED":
                    return OpenVpnConnectionState.Connected;
                case "RECONNECTING":
                    return OpenVpnConnectionState.Reconnecting;
                case "EXITING":
                    return OpenVpnConnectionState.Exiting;
                default:
                    // Unknown text and null both throw ArgumentOutOfRangeException instead of
                    // returning a fallback state; for null the message shows an empty value, since
                    // interpolating null yields nothing.
                    throw new ArgumentOutOfRangeException(nameof(state), $"OpenVPN state is not recognized. Value: {state}");
            }
        }
    }
}
