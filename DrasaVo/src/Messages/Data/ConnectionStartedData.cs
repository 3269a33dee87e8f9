/*
 * Bundles read-only details of a started connection, set once by the constructor.
 */
using CybeDex.Structs;

namespace DrasaVo.Messages.Data
{
    public class ConnectionStartedData
    {
        public readonly ConnectionInfo ConnectionInfo;

        public readonly int ConnectionId;

        /// <summary>
        /// The connection id defaults to -1 when the caller omits it.
        /// </summary>
        public ConnectionStartedData(ConnectionInfo connectionInfo, int connectionId = -1)
        {
            ConnectionInfo = connectionInfo;
            ConnectionId = connectionId;
        }
    }
}
