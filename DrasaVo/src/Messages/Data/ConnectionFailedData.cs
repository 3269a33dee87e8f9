/*
 * Bundles read-only details of a failed connection, its error value and connection id, both set
 * once by the constructor.
 */
using CybeDex;

namespace DrasaVo.Messages.Data
{
    public class ConnectionFailedData
    {
        public readonly ConnectionError ConnectionError;

        public readonly int ConnectionId;

        public ConnectionFailedData(ConnectionError connectionError, int connectionId)
        {
            ConnectionError = connectionError;
            ConnectionId = connectionId;
        }
    }
}
