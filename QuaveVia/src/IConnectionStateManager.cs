using System;
using QuaveVia.Classes;
using CybeDex.Enums;

namespace QuaveVia
{
    /// <summary>
    /// Exposes the current status, sub-state and connection as read-only properties, with one
    /// method for requesting a change and an event carrying ConnectionStateEventArgs.
    /// </summary>
    public interface IConnectionStateManager
    {
        event EventHandler<ConnectionStateEventArgs> ConnectionStateChangedEvent;

        ConnectionStatus CurrentConnectionState
        {
            get;
        }

        ConnectionSubState CurrentConnectionSubState
        {
            get;
        }
                
        IConnection CurrentConnection
        {
            get;
        }

        /// <summary>
        /// Callers that leave out requestedSubState send ConnectionSubState.NotSpecified.
        /// </summary>
        bool RequestChangeConnectionState(ConnectionStatus state, IConnection requestingConnection, ConnectionSubState requestedSubState = ConnectionSubState.NotSpecified);
    }
}
