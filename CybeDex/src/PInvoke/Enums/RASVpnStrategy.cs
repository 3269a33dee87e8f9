/*
 * VPN strategy codes; cast to int for RASENTRY.dwVpnStrategy.
 */
namespace CybeDex.PInvoke.Enums
{
    public enum RASVpnStrategy
    {
        Default = 0,
        IkeV2Only = 7,
        IkeV2First = 8
    }
}
