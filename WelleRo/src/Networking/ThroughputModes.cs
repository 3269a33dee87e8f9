/*
 * Declares four throughput modes, with explicit integer values 0 through 3.
 */
namespace WelleRo.Networking
{
    public enum ThroughputModes
    {
        PhysicalInterfacesOnly = 0,
        TunnelInterfacesOnly = 1,
        AllInterfaces = 2,
        MinimumOfTunnelOrPhysical = 3
    }
}
