/*
 * Socket address family codes: unspecified, IPv4 and IPv6.
 */
namespace CybeDex.RouteManagement
{
    public enum ADDRESS_FAMILY
    {
        AF_UNSPEC = 0,
        AF_INET = 2,
        AF_INET6 = 23
    }
}
