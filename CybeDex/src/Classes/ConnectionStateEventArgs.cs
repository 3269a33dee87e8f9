/*
 * Event data pairing the connection status that held before a change with the status it moved to.
 */
using CybeDex.Enums;

namespace CybeDex.Classes
{
    public class ConnectionStateEventArgs
    {
        public ConnectionStatus PreviousConnectionState { get; set; }

        public ConnectionStatus CurrentConnectionState { get; set; }
    }
}
