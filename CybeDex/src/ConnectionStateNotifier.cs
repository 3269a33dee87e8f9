/*
 * Wraps a callback so it runs only when the connection status or sub-status actually changes,
 * remembering the last reported pair between calls.
 */
using System;
using CybeDex.Enums;

namespace CybeDex
{
    public class ConnectionStateNotifier
    {
        private readonly Action<ConnectionStatus, ConnectionSubState> action;
        private ConnectionStatus connectionState;
        /// <summary>
        /// Starting the sub-status at Undefined means the first Notify fires unless it passes
        /// Undefined together with the status enum's default value.
        /// </summary>
        private ConnectionSubState connectionSubState = ConnectionSubState.Undefined;

        public ConnectionStateNotifier(Action<ConnectionStatus, ConnectionSubState> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            this.action = action;
        }

        public void Notify(ConnectionStatus state, ConnectionSubState subState)
        {
            if (this.connectionState == state && this.connectionSubState == subState)
            {
                return;
            }
            this.connectionSubState = subState;
            this.connectionState = state;
            this.action(state, subState);
        }
    }
}
