/*
 * Defines the orders by which a server list can be sorted.
 */
namespace DrasaVo.Enums.Servers
{
    public enum ServerSort
    {
        Alphabetical,
        Latency,
        Region
    }
}
