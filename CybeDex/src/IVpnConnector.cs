/*
 * Declares the contract through which the service runs one protocol's tunnel: callers start and
 * stop work through the methods, learn of an attempt's progress, errors and desyncs through the
 * events, and read its outcome and analytics fields from the properties.
 */
using System;
using System.Net;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// One tunnel over one protocol, as the service drives it: connect, restore, disconnect, the
    /// MTU test, and the progress events of an attempt. ConnectorBase implements it.
    /// </summary>
    public interface IVpnConnector : IDisposable
    {
        /// <summary>
        /// The MTU test reports its result through these two events, since RunOptimizeMtuTest
        /// returns nothing.
        /// </summary>
        event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;
        event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;
        event Action FirstPacketSent;
        event Action FirstReplyRecieved;
        event Action HandshakeSucceeded;
        event Action TunnelSetupStarted;
        event EventHandler<ConnectorStateChangingEventArgs> StateChanging;
        event Action<Exception> ExceptionThrown;
        event EventHandler<ConnectionErrorEventArgs> ConnectionError;
        event EventHandler DesyncDetected;

        int Port { get; }
        IVpnServer Server { get; }
        Protocol Protocol { get; }
        bool VPN_TEST { get; }
        bool IsDisposed { get; }
        IPAddress DnsIpAddress { get; set; }
        IPAddress DnsIpAddressAlt { get; set; }
        bool IsTerminated { get; }
        bool IsConnectionAttemptComplete { get; }
        bool ConnectionHasSucceeded { get; }
        string DebugMessage { get; }
        ConnectionTerminationAnalyticsReasons TerminationReason { get; }

        /// <summary>
        /// The result is an int code rather than a bool, so callers read success or failure from
        /// its value.
        /// </summary>
        int Connect(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential);
        int Disconnect(bool intended);
        /// <summary>
        /// Returns whether a connection to the given server already exists and was taken up.
        /// </summary>
        bool RestoreIfConnectionExists(IVpnServer server);
        bool CheckForActiveConnection();
        void RunOptimizeMtuTest(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential);
        void CancelOptimizeMtuTest();
        void KillOpenVpn();
        /// <summary>
        /// Takes the moment of disconnect, so the reason can depend on when the tunnel went down;
        /// TerminationReason above reads without one.
        /// </summary>
        ConnectionTerminationAnalyticsReasons GetTerminationReason(DateTime disconnectTime);
    }
}
