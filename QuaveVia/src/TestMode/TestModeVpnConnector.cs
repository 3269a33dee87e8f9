/*
 * Simulates a VPN connector for test mode. A connect walks its status from New through Connecting
 * to Connected, and a disconnect through Disconnecting to Disconnected, with StateChanging raised
 * at each step. Connect returns at once and a background task finishes the connect. Connect, that
 * task and Disconnect all move CurrentStatus under one lock and each rechecks it, so a disconnect
 * that wins the race stops the task before Connected.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;

namespace QuaveVia.TestMode
{
    /// <summary>
    /// A simulated tunnel: a connect goes through the steps a real connector reports (first
    /// packet, first reply, handshake, tunnel setup) and is connected at once; nothing leaves the
    /// machine. There is never an earlier tunnel to restore, nor an MTU to measure.
    /// </summary>
    class TestModeVpnConnector : ConnectorBase
    {
        /// <summary>
        /// Guards checks and changes of CurrentStatus; each event is raised after it is released,
        /// so handlers never run while it is held.
        /// </summary>
        private readonly object _statusLock = new object();

        public TestModeVpnConnector(Protocol protocol)
        {
            // The protocol also gives the fallback port in Connect.
            Protocol = protocol;
        }

        public override event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;
        public override event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;
        public override event Action FirstPacketSent;
        public override event Action FirstReplyRecieved;
        public override event Action HandshakeSucceeded;
        public override event Action TunnelSetupStarted;
        public override event EventHandler<ConnectorStateChangingEventArgs> StateChanging;
        public override event Action<Exception> ExceptionThrown;
        public override event EventHandler<ConnectionErrorEventArgs> ConnectionError;
        public override event EventHandler DesyncDetected;

        /// <summary>
        /// Reports Connecting before it returns; the rest of the steps, up to Connected, follow on
        /// another thread, as a real tunnel's do.
        /// </summary>
        public override int Connect(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            lock (_statusLock)
            {
                // Only a New connector connects: after Disconnected, a second Connect still
                // returns AlreadyConnected, so each connector serves one connection.
                if (CurrentStatus != Status.New)
                    return (int)ErrorCode.AlreadyConnected;
                Server = server;
                // The port comes from the saved config's selected port, or from the protocol's
                // default port when the config or its port choice is null.
                Port = connectionConfig?.PortsAndTransportProtocolConfig?.SelectedPort ?? Protocol.GetDefaultPort();
                CurrentStatus = Status.Connecting;
            }
            StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(ConnectionState.Connecting));

            Task.Run(() =>
            {
                // These progress events fire even when a Disconnect has already run, since the
                // status check comes after them.
                FirstPacketSent?.Invoke();
                FirstReplyRecieved?.Invoke();
                HandshakeSucceeded?.Invoke();
                TunnelSetupStarted?.Invoke();
                lock (_statusLock)
                {
                    // Example: if Disconnect runs between Connect's return and this check, the
                    // status is Disconnected, so the task returns without reporting Connected.
                    if (CurrentStatus != Status.Connecting)
                        return;
                    CurrentStatus = Status.Connected;
                }
                StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(ConnectionState.Connected));
            });
            return (int)ErrorCode.Success;
        }

        public override int Disconnect(bool intended)
        {
            lock (_statusLock)
            {
                // A connector that is still New, or for which IsTerminated is true, returns
                // Success with no events and no termination reason.
                if (CurrentStatus == Status.New || IsTerminated)
                    return (int)ErrorCode.Success;
                CurrentStatus = Status.Disconnecting;
            }
            // Only intended disconnects are recorded as user-initiated; KillOpenVpn and other
            // unintended calls record UnexpectedOtherReason.
            SetTerminationReason(intended ? ConnectionTerminationAnalyticsReasons.UserInitiated : ConnectionTerminationAnalyticsReasons.UnexpectedOtherReason, null, false);
            StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(ConnectionState.Disconnecting));
            lock (_statusLock)
            {
                CurrentStatus = Status.Disconnected;
            }
            StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(ConnectionState.Disconnected));
            return (int)ErrorCode.Success;
        }

        public override bool RestoreIfConnectionExists(IVpnServer server)
        {
            return false;
        }

        public override bool CheckForActiveConnection()
        {
            return CurrentStatus == Status.Connected;
        }

        public override void RunOptimizeMtuTest(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            // Reports the error synchronously on the caller's thread and never raises the
            // completed event.
            GetOptimizedMtuErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs());
        }

        public override void CancelOptimizeMtuTest()
        {
        }

        /// <summary>
        /// Ends the simulated tunnel as if its process had died.
        /// </summary>
        public override void KillOpenVpn()
        {
            Disconnect(false);
        }

        public override void Dispose()
        {
            // Only sets the flag; it neither disconnects nor raises any event.
            IsDisposed = true;
        }
    }
}
