using System;
using System.Net;
using Catel.IoC;
using Log;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;
using CalroNor;

namespace CybeDex
{
    /// <summary>
    /// Runs the WireGuard tunnel as the tunnel service of 013's WireGuardService, from the tunnel
    /// configuration file that the settings name (IVpnAppConfigEntries.WireGuardConfigFile).
    /// </summary>
    public class WireGuardVPNConnector : ConnectorBase
    {
        private static string ConfigFile => ServiceLocator.Default.ResolveType<IVpnAppConfigEntries>().WireGuardConfigFile;

        public WireGuardVPNConnector(Protocol protocol, bool VPN_TEST)
        {
            Protocol = protocol;
            this.VPN_TEST = VPN_TEST;
            CurrentStatus = Status.New;
        }

        public override event EventHandler<ConnectionErrorEventArgs> ConnectionError;
        public override event EventHandler DesyncDetected;
        public override event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;
        public override event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;
        public override event Action FirstPacketSent;
        public override event Action FirstReplyRecieved;
        public override event Action HandshakeSucceeded;
        public override event Action TunnelSetupStarted;
        public override event EventHandler<ConnectorStateChangingEventArgs> StateChanging;
        public override event Action<Exception> ExceptionThrown;

        /// <summary>
        /// True when the tunnel service exists and runs with the configured tunnel.
        /// </summary>
        public static bool CheckWireGuardServiceExistsAndRunning()
        {
            return WireGuardService.CheckWireGuardServiceExistsAndRunning(ConfigFile);
        }

        /// <summary>
        /// Stops the tunnel service and deletes it.
        /// </summary>
        public static WireGuardErrorType KillWireGuardService()
        {
            return WireGuardService.Remove(true);
        }

        /// <summary>
        /// Checks the tunnel library, the driver library and the configuration, then adds and
        /// starts the tunnel service. Returns 0, or the WireGuardErrorType that stopped it.
        /// </summary>
        public override int Connect(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            Logger.Log(AlertLevels.Change, $"WireGuardVPNConnector::Connect to {server.Fqdn}");
            Server = server;
            Port = ServiceLocator.Default.ResolveType<IVpnAppConfigEntries>().DefaultPorts[Protocol.WireGuard];
            CurrentStatus = Status.Connecting;
            OnStatusChanging(ConnectionStatus.Connecting, ConnectionSubStatus.Connecting);
            TunnelSetupStarted?.Invoke();

            var result = !WireGuardService.CheckWireGuardLibraryExists() ? WireGuardErrorType.TunnelLibraryNotFound
                : !WireGuardService.CheckWireGuardNTDriverExists() ? WireGuardErrorType.WireGuardNTDriverMissing
                : !System.IO.File.Exists(ConfigFile) ? WireGuardErrorType.ConfigFileNotExist
                : WireGuardService.Add(ConfigFile, server.Fqdn);

            if (result != WireGuardErrorType.Success)
            {
                Logger.Log(AlertLevels.Error, $"WireGuardVPNConnector::Connect failed: {result}");
                CurrentStatus = Status.Failed;
                var args = new ConnectionErrorEventArgs((int)result, new WireGuardErrorMessageResolver(), ConnectionStatus.Connecting);
                SetTerminationReason(TerminationReasonFromErrorType(args.ConnectionError.ErrorType), $"{result} ( {(int)result} )");
                ConnectionError?.Invoke(this, args);
                OnStatusChanging(ConnectionStatus.Disconnected, ConnectionSubStatus.Disconnected);
                return (int)result;
            }

            CurrentStatus = Status.Connected;
            OnStatusChanging(ConnectionStatus.Connected, ConnectionSubStatus.Connected);
            return 0;
        }

        public override int Disconnect(bool intended)
        {
            // A connect that failed left no tunnel service to stop (Add deletes the one it made),
            // and reports its own Disconnected after its error.
            if (CurrentStatus == Status.Disconnected || CurrentStatus == Status.Disconnecting || CurrentStatus == Status.Failed)
            {
                Logger.Log(AlertLevels.Debug, $"Disconnect request ignored since we are in the {CurrentStatus} state");
                DesyncDetected?.Invoke(this, null);
                return 0;
            }

            CurrentStatus = Status.Disconnecting;
            OnStatusChanging(ConnectionStatus.Disconnecting, ConnectionSubStatus.Disconnecting);
            var result = KillWireGuardService();
            if (intended)
            {
                SetTerminationReason(ConnectionTerminationAnalyticsReasons.UserRequested);
            }

            CurrentStatus = Status.Disconnected;
            OnStatusChanging(ConnectionStatus.Disconnected, ConnectionSubStatus.Disconnected);
            return (int)result;
        }

        /// <summary>
        /// Takes over a tunnel service that still runs, e.g. after the service restarted.
        /// </summary>
        public override bool RestoreIfConnectionExists(IVpnServer server)
        {
            if (CurrentStatus != Status.New || !CheckWireGuardServiceExistsAndRunning())
            {
                return false;
            }

            Server = server;
            CurrentStatus = Status.Connected;
            OnStatusChanging(ConnectionStatus.Connected, ConnectionSubStatus.Undefined);
            return true;
        }

        public override bool CheckForActiveConnection()
        {
            return CheckWireGuardServiceExistsAndRunning();
        }

        /// <summary>
        /// The tunnel runs in its own service, which is what is ended here.
        /// </summary>
        public override void KillOpenVpn()
        {
            KillWireGuardService();
        }

        public override void RunOptimizeMtuTest(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            Logger.Log(AlertLevels.Error, "RunOptimizeMtuTest called in WireGuard connector.");
            GetOptimizedMtuErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs());
        }

        public override void CancelOptimizeMtuTest()
        {
            Logger.Log(AlertLevels.Error, "CancelOptimizeMtuTest called in WireGuard connector.");
        }

        public override void Dispose()
        {
            IsDisposed = true;
        }

        private void OnStatusChanging(ConnectionStatus status, ConnectionSubStatus subStatus)
        {
            StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(new ConnectionState(status, subStatus)));
        }
    }
}
