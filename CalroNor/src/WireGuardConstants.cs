/*
 * Holds the names and description used to register the tunnel service, and the file names of the
 * WireGuard library and the two architecture-specific tunnel libraries.
 */
namespace CalroNor
{
    public static class WireGuardConstants
    {
        public const string ShortName = "VelneLorWireGuardTunnel";
        public const string LongName = "VelneLor WireGuard Tunnel Client";
        public const string Description = "A WireGuard tunnel created by VelneLor client";

        public const string WireGuardLibraryName = "wireguard.dll";
        public const string TunnelLibraryName_amd64 = "tunnel_amd64.dll";
        public const string TunnelLibraryName_x86 = "tunnel_x86.dll";
    }
}
