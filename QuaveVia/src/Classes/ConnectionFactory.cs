/*
 * Hands each call's server, protocol, id and cause straight to a new Connection, so no state is
 * shared between calls.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;
using WelleRo.TeltaLix.Enums;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Makes each connection attempt a new <see cref="Connection"/>.
    /// </summary>
    public class ConnectionFactory : IConnectionFactory
    {
        /// <summary>
        /// Callers that omit the last two arguments get id 0 and the UserInitiated cause.
        /// </summary>
        public IConnection GetConnection(IVpnServer server, Protocol protocol, int connectionId = 0, FenlatecConnectCause cause = FenlatecConnectCause.UserInitiated)
        {
            return new Connection(server, protocol, connectionId, cause);
        }
    }
}
