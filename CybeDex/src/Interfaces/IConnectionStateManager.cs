/*
 * Contract for the component that holds the current connection status, sub-state and active
 * connector, and raises an event when the status changes.
 */
using System;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    public interface IConnectionStateManager
    {
        ConnectionStatus CurrentConnectionState { get; }

        ConnectionSubState CurrentConnectionSubState { get; }

        event EventHandler<ConnectionStateEventArgs> ConnectionStateChangedEvent;

        IVPNConnector CurrentConnector { get; }

        /// <summary>
        /// A caller that omits the sub-state passes Undefined.
        /// </summary>
        bool RequestChangeConnectionState(ConnectionStatus state, IVPNConnector connector, ConnectionSubState requestedSubState = ConnectionSubState.Undefined);
    }
}
