/*
 * Bundles read-only details of an ended connection, each set once by the constructor.
 */
using WelleRo.TeltaLix.Enums;
using CybeDex;

namespace DrasaVo.Messages.Data
{
    public class ConnectionEndedData
    {
        /// <summary>
        /// Nullable, so an ended connection can be reported with no disconnect cause.
        /// </summary>
        public readonly FenlatecDisconnectCause? DisconnectCause;

        public readonly ConnectionError ConnectionError;

        public readonly int ConnectionId;

        public ConnectionEndedData(FenlatecDisconnectCause? disconnectCause, ConnectionError connectionError, int connectionId)
        {
            DisconnectCause = disconnectCause;
            ConnectionError = connectionError;
            ConnectionId = connectionId;
        }
    }
}
