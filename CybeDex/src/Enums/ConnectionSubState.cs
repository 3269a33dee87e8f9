/*
 * Steps of a connection's lifecycle, finer than its overall status.
 */
namespace CybeDex.Enums
{
    public enum ConnectionSubState
    {
        Connecting,
        Authenticating,
        Configuring,
        Connected,
        Disconnecting,
        Disconnected,
        Undefined,
        /// <summary>
        /// An alias: it holds the same value as Undefined, so the two compare equal.
        /// </summary>
        NotSpecified = Undefined,
    }
}
