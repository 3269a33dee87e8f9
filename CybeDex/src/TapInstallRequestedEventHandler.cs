/*
 * Callback signature receiving a description prefix, a hardware ID and an INF file path.
 */
namespace CybeDex
{
    public delegate void TapInstallRequestedEventHandler(string descPrefix, string hardwareId, string infPath);
}
