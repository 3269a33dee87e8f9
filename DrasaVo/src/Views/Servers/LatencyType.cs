/*
 * Latency buckets: Unset is implicitly 0, and the other members take the explicit values 1, 5 and
 * 10.
 */
namespace DrasaVo.Views.Servers
{
    public enum LatencyType
    {
        Unset,
        Fast = 1,
        Medium = 5,
        Slow = 10
    }
}
