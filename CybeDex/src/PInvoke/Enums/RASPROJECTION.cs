/*
 * Projection kinds, each tagged with the fixed numeric code the native RAS API uses.
 */
namespace CybeDex.PInvoke.Enums
{
    public enum RASPROJECTION
    {
        Amb = 0x00010000,
        PppNbf = 0x0000803F,
        PppIpx = 0x0000802B,
        PppIp = 0x00008021,
        PppIpV6 = 0X00008057,
        PppCcp = 0x000080FD,
        PppLcp = 0x0000c021,
        Slip = 0x00020000
    }
}
