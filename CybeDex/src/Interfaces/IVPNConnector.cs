/*
 * Contract for a connector that drives one VPN connection to a server over one protocol. It
 * connects and disconnects, can pick up or check an existing connection, and can force a
 * disconnected state. A separate MTU test takes the same server, configuration and credential as
 * Connect, and has its own completion and error events. Connectors are disposable, and IsDisposed
 * lets a holder check before reuse.
 */
using System;
using System.Net;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    public interface IVPNConnector : IDisposable
    {
        IVPNServer Server { get; }
        Protocol Protocol { get; }
        /// <summary>
        /// Primary and alternate DNS addresses can be set, unlike Server and Protocol.
        /// </summary>
        IPAddress DnsIpAddress { get; set; }
        IPAddress DnsIpAddressAlt { get; set; }
        event EventHandler<ConnectionErrorEventArgs> ConnectionError;
        event EventHandler DesyncDetected;
        event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;
        event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;
        int Connect(IVPNServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential);
        int Disconnect();
        bool RestoreIfConnectionExists();
        bool CheckForActiveConnection();
        void RunOptimizeMtuTest(IVPNServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential);
        void CancelOptimizeMtuTest();
        void VerifyAndForceDisconnected();
        string GetDummyCommandLine(IOpenVpnCommandLineConfig commandLineConfig);
        bool IsDisposed { get; }
    }
}
