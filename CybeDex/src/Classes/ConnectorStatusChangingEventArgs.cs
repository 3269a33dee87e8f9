/*
 * Plain settable holder pairing a new connection status with its sub-state, with no checks.
 */
using CybeDex.Enums;

namespace CybeDex.Classes
{
    public class ConnectorStatusChangingEventArgs
    {
        public ConnectionStatus NewStatus { get; set; }
        public ConnectionSubState NewSubState { get; set; }
        public ConnectorStatusChangingEventArgs()
        {
        }
    }
}
