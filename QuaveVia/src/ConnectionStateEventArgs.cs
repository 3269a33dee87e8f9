/*
 * Carries one connection's state change to event handlers: the connection and its ConnectionState
 * after and before the change, all set once by the constructor.
 */
using System;
using CybeDex.Structs;
using QuaveVia.Classes;

namespace QuaveVia
{
    /// <summary>
    /// A connection's move from one state to another.
    /// </summary>
    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionStateEventArgs(IConnection connection, ConnectionState newStates, ConnectionState oldStates)
        {
            Connection = connection;
            NewStates = newStates;
            OldStates = oldStates;
        }

        public IConnection Connection { get; }
        public ConnectionState NewStates { get; }
        public ConnectionState OldStates { get; }
    }
}
