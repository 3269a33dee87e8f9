/*
 * Runs a Windows RAS (Remote Access Service) IKEv2 VPN connection through rasapi32 P/Invoke
 * wrappers. Connect first writes a phonebook entry (CreateIKEv2, BuildRASEntry). ConnectToVPN then
 * dials with OnRasDial2 as the progress callback and starts a background monitor loop. Both the
 * callback and the monitor feed RAS states into ProcessRasConnState, which moves CurrentStatus
 * from Connecting to Connected, installs split routes and pushes DNS, or calls Disconnect.
 * Disconnect hangs up, polls until RAS drops the handle, and removes the routes kept in
 * _installedRoutes. Caller threads, RAS callbacks and the monitor task all share
 * _connectionHandle, CurrentStatus and the connection timestamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using Log;
using WelleRo.Diagnostics;
using WelleRo.TeltaLix.Enums;
using WelleRo.Networking;
using WelleRo.Utilities;
using CybeDex.Classes;
using CybeDex.Classes.RAS;
using CybeDex.Enums;
using CybeDex.Helpers;
using CybeDex.Interfaces;
using CybeDex.PInvoke.Enums;
using CybeDex.PInvoke.Structs;
using CybeDex.RouteManagement;
using CybeDex.rasapi32.Structs;
using ServiceManager.Classes;
using ServiceManager.Interfaces;
using RASCONN = CybeDex.PInvoke.Structs.RASCONN;
using Microsoft.Win32.SafeHandles;
using CybeDex.Structs;
using Dns = WelleRo.Networking.Dns;

namespace CybeDex
{
    /// <summary>
    /// ConnectorBase implementation backed by a RAS phonebook entry. Only Protocol.IKEv2 is
    /// handled; any other protocol makes Connect fail with ErrorCode.UnknownProtocol.
    /// </summary>
    public class RasVPNConnector : ConnectorBase
    {
        /// <summary>
        /// Both static dependencies are resolved once from Catel's default service locator when the
        /// type initializes, so every instance shares them.
        /// </summary>
        private static IVpnAppConfigEntries _vpnAppConfigEntries = ServiceLocator.Default.ResolveType<IVpnAppConfigEntries>();
        private static IRouteHelper RouteHelper = ServiceLocator.Default.ResolveType<IRouteHelper>();
        /// <summary>
        /// Static, and overwritten by every constructor. It is the phonebook entry name used to
        /// write the entry, dial it, find active connections by szEntryName and match the RAS
        /// network interface description.
        /// </summary>
        private static string _connectionName;

        /// <summary>
        /// Last status and substatus pair accepted by OnConnectionStatus. An identical pair is not
        /// raised again.
        /// </summary>
        private ConnectionStatus _connectionStatus;
        /// <summary>
        /// Passed as the event name to K32CreateEvent in StartConnectionMonitorThread, so the same
        /// name is used by every instance that starts a monitor.
        /// </summary>
        private const string ConnectionStateEventName = "VelneLorConnectionStateEvent";

        /// <summary>
        /// RAS connection handle from Dial or from RestoreIfConnectionExists. IntPtr.Zero means
        /// there is no connection: Disconnect refuses to run and the monitor will not start.
        /// Disconnect and KillOpenVpn reset it.
        /// </summary>
        private IntPtr _connectionHandle;
        /// <summary>
        /// The callback delegate is kept in a field so the object native RAS calls back into stays
        /// reachable and is not collected while the dial is in progress.
        /// </summary>
        private RasDialFunc2 rasDialDelegate;

        private CancellationToken _rasConnectionMonitorCancellationToken;
        /// <summary>
        /// Wraps the native event handle. RAS signals it on connection state changes, and Dispose
        /// signals it to wake the monitor loop.
        /// </summary>
        private AutoResetEvent _rasConnectionMonitorResetEvent;
        private readonly CancellationTokenSource _rasConnectionMonitorCancellationTokenSource = new CancellationTokenSource();
        private IntPtr _rasConnectionMonitorEventHandle;
        /// <summary>
        /// Last nonzero dwError read from RASCONNSTATUS. It stops the same error being logged
        /// repeatedly, and the monitor reports it on a connect timeout or on a RAS error.
        /// </summary>
        private int _previousConnectionStatusError;
        /// <summary>
        /// Set when the monitor loop starts. ConnectingTimeout is measured from it.
        /// </summary>
        private DateTime _monitorThreadStartTime;
        /// <summary>
        /// 90 seconds; applies only while the monitor also holds a nonzero
        /// _previousConnectionStatusError.
        /// </summary>
        private readonly TimeSpan ConnectingTimeout = TimeSpan.FromMinutes(1.5);

        public DateTime ConnectionStart { get; private set; }
        public DateTime ConnectionEnded { get; private set; }

        private ConnectionSubStatus _connectionSubStatus = ConnectionSubStatus.Undefined;

        /// <summary>
        /// Routes added by AddRoutes and still to be removed. CleanupRoutes empties it.
        /// </summary>
        private List<MIB_IPFORWARDROW> _installedRoutes = new List<MIB_IPFORWARDROW>();

        /// <summary>
        /// Shared setup for both constructors. The entry name comes from configuration.
        /// </summary>
        protected RasVPNConnector() : base()
        {
            // Because _connectionName is static, creating a new instance changes the entry name
            // that any existing instance uses.
            _connectionName = _vpnAppConfigEntries.RasConnectionName;
            Logger.Log(AlertLevels.Debug,
                string.Format("Instanse ({0}) created.", GetHashCode()));
        }

        /// <summary>
        /// Public constructor; the connector starts in Status.New with no DNS overrides.
        /// </summary>
        public RasVPNConnector(Protocol protocol)
            : this()
        {
            Protocol = protocol;
            CurrentStatus = Status.New;
            // DateTime.MinValue serves throughout the class as "not set", especially for
            // ConnectionEnded.
            ConnectionStart = DateTime.MinValue;
            ConnectionEnded = DateTime.MinValue;
            DnsIpAddress = null;
            DnsIpAddressAlt = null;

            Logger.Log(AlertLevels.Debug,
                string.Format("Instanse ({0}) created.", GetHashCode()));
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

        public override int Port
        {
            // Returns 500 for IKEv2 and 0 for every other protocol.
            get { return (Protocol == Protocol.IKEv2) ? 500 : 0; }
        }

        /// <summary>
        /// Writes the RAS entry and then starts an asynchronous dial. The VpnConnectionConfig
        /// argument is not read. Returns 0 when the dial was started; completion is reported later
        /// through callbacks and the monitor. Any nonzero code leaves Status.Failed and raises a
        /// connection error.
        /// </summary>
        public override int Connect(IVpnServer server, VpnConnectionConfig ignored, NetworkCredential credential)
        {
            Logger.Log(AlertLevels.Change,
                string.Format("RASVPNConnector::Connect. ConnectionHandle={0:x}, protocol={1})", _connectionHandle, Protocol));
            Server = server;
            int retValue;
            if (Protocol == Protocol.IKEv2)
            {
                retValue = CreateIKEv2(server);
            }
            else
            {
                Logger.Log(AlertLevels.Change,
                    "RasVPNConnector::Connect UNKNOWN_PROTOCOL");
                // The protocol is reset to Unset so later Port reads and log lines do not report
                // an unsupported value.
                Protocol = Protocol.Unset;
                retValue = (int)ErrorCode.UnknownProtocol;
            }
            if (retValue != 0)
            {
                Logger.Log(AlertLevels.Error,
                    string.Format("RasVPNConnector::Connect VPN entry creation failed: {0}", retValue));
            }
            else
            {
                // The dial is attempted only after the entry was written successfully, because it
                // dials by _connectionName.
                retValue = ConnectToVPN(credential);

                if (retValue != 0)
                {
                    Logger.Log(AlertLevels.Error,
                        string.Format("RasVPNConnector::Connect ConnectToVPN failed: {0}", retValue));
                }
            }

            // Entry and dial failures end up on the same error path. OnConnectionError may then
            // call Disconnect, which returns early if no handle was obtained.
            if (retValue != 0)
            {
                CurrentStatus = Status.Failed;
                OnConnectionError(retValue, ConnectionStatus.Connecting);
            }
            else
            {
                Logger.Log(AlertLevels.Change,
                    string.Format("RasVPNConnector::Connect Done. Protocol={0})", Protocol));
            }
            return retValue;
        }

        /// <summary>
        /// Internal overload used by the error and state paths, so these disconnects are not
        /// recorded as user-requested.
        /// </summary>
        private int Disconnect()
        {
            return Disconnect(false);
        }

        /// <summary>
        /// Hangs up the current handle, waits for RAS to release it, clears the handle and removes
        /// the installed routes. Returns the HangUp code. A disconnect already in progress, or
        /// already done, returns 0 and raises DesyncDetected. A zero handle returns
        /// ErrorCode.NullConnectionHandle without touching status.
        /// </summary>
        public override int Disconnect(bool intended)
        {
            Logger.Log(AlertLevels.Change,
                string.Format("RasVPNConnector::Disconnect Disconnecting RAS Connection. ConnectionHandle={0:x}, protocol={1})", _connectionHandle, Protocol));
            IntPtr hRasConn;
            // The status check and the switch to Disconnecting happen under one lock, so
            // concurrent callers of this method (monitor, callbacks, Dispose, error path) hang up
            // only once.
            lock (this)
            {
                if (CurrentStatus == Status.Disconnected || CurrentStatus == Status.Disconnecting)
                {
                    Logger.Log(AlertLevels.Debug, string.Format("Disconnect request ignored since we are in the {0} state", CurrentStatus));
                    OnDesyncDetected();
                    return 0;
                }
                if (_connectionHandle == IntPtr.Zero)
                {
                    Logger.Log(AlertLevels.Error,
                        "RasVPNConnector::Disconnect ERROR: Connection handle was null!");
                    return (int)ErrorCode.NullConnectionHandle;
                }
                // The handle is copied inside the lock, so the hangup and the polling use the
                // handle that passed the check.
                hRasConn = _connectionHandle;
                CurrentStatus = Status.Disconnecting;
            }
            OnConnectionStatus(ConnectionStatus.Disconnecting, ConnectionSubStatus.Disconnecting);
            // Only the first end time is kept; the monitor or GetConnectionStatus may already have
            // stamped it.
            if (ConnectionEnded == DateTime.MinValue)
            {
                ConnectionEnded = DateTime.Now;
            }

            // ReSharper disable once InconsistentNaming
            uint retValue = RasNativeMethods.HangUp(hRasConn);

            // A failed hangup is only logged. The wait loop still runs so a connection that is
            // closing anyway can be detected.
            if (retValue != 0)
            {
                Logger.Log(AlertLevels.Error, string.Format("RasHangUp did not return success, Returned {0}", retValue));
            }
            // Polls every 500 ms for up to about 6 seconds. ERROR_INVALID_HANDLE from
            // GetConnectionStatus means RAS has dropped the connection. Because status is already
            // Disconnecting here, GetConnectionStatus does not call Disconnect again.
            DateTime waitStart = DateTime.UtcNow;
            while (true)
            {
                // On timeout CurrentStatus stays Disconnecting, but the handle and routes are
                // still cleared below.
                if (DateTime.UtcNow - waitStart > TimeSpan.FromSeconds(6))
                {
                    Logger.Log(AlertLevels.Error, string.Format("RasHangUp failed to terminate the connection in a timely fashion. Returned {0}", retValue));
                    break;
                }

                try
                {
                    var connState = GetConnectionStatus(hRasConn);
                    Logger.Log(AlertLevels.Debug, string.Format("Checking state during disconnect found still-valid state: {0}", connState));
                }
                catch (RASErrorException rasErrorEx)
                {
                    if (rasErrorEx.Error == RASError.ERROR_INVALID_HANDLE)
                    {
                        Logger.Log(AlertLevels.Debug, string.Format("Found {0} -- that's what we're looking for!", rasErrorEx.Error));
                        CurrentStatus = Status.Disconnected;
                        break;
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Debug, string.Format("Found {0}....  Something wrong?", rasErrorEx.Error));
                    }
                }
                // Any other RAS error is only logged, and polling goes on until the invalid-handle
                // result or the timeout.
                Thread.Sleep(500);
            }

            // Cleared whatever the outcome, so a later Disconnect returns NullConnectionHandle
            // instead of hanging up again.
            _connectionHandle = IntPtr.Zero;

            CleanupRoutes();

            if (intended)
            {
                // Only explicit callers passing true record UserRequested. Error paths call the
                // parameterless overload.
                SetTerminationReason(ConnectionTerminationAnalyticsReasons.UserRequested);
            }

            // The Disconnected notification is raised here only when HangUp returned
            // ERROR_NO_CONNECTION. After a normal hangup, CurrentStatus is set by the polling loop
            // above.
            if (retValue == (uint)RASError.ERROR_NO_CONNECTION)
            {
                CurrentStatus = Status.Disconnected;
                OnConnectionStatus(ConnectionStatus.Disconnected, ConnectionSubStatus.Disconnected);
            }
            Logger.Log(AlertLevels.Change,
                string.Format("RasVPNConnector::Disconnect Done. ConnectionHandle={0:x}, protocol={1})", _connectionHandle, Protocol));
            // The unsigned HangUp result is returned as int; 0 means RAS accepted the hangup.
            return (int)retValue;
        }

        // returns true on success, false on error
        public override bool RestoreIfConnectionExists(IVpnServer server)
        {
            // Takes over an already active RAS connection whose entry name matches, for example
            // one that outlived a previous instance. It rebuilds the start time, routes, status
            // and monitor as if this instance had dialed it.
            RASCONN[] connections = GetActiveConnections();
            if (connections != null)
            {
                for (int i = 0; i < connections.Length; ++i)
                {
                    if (connections[i].szEntryName == _connectionName)
                    {
                        // The handle is stored before the statistics call, so it stays set even
                        // when the method returns false below.
                        _connectionHandle = connections[i].hrasconn;
                        IntPtr rasStatsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RASSTATS)));
                        RASSTATS rasStats = new RASSTATS()
                        {
                            dwSize = Marshal.SizeOf(typeof(RASSTATS))
                        };
                        Marshal.StructureToPtr(rasStats, rasStatsPtr, false);
                        // RAS reads dwSize from the struct, so it is filled in before the call.
                        var retValue = RasNativeMethods.GetConnectionStatistics(_connectionHandle, ref rasStats);
                        if (retValue != 0)
                        {
                            Logger.Log(AlertLevels.Warn, string.Format("RasVPNConnector::Unable to get existing connection statistics: {0}", retValue));
                            return false;
                        }
                        // The start time is worked back from the connection's duration. For
                        // example, a dwConnectDuration of 120000 ms gives a start two minutes
                        // before now.
                        ConnectionStart = DateTime.Now - TimeSpan.FromMilliseconds(rasStats.dwConnectDuration);
                        Logger.Log(AlertLevels.Change,
                            string.Format("RASVPNConnector::Connect. ConnectionHandle={0:x}, protocol={1})", _connectionHandle, Protocol));
                        // Restoring is only valid on a fresh connector. In any other state this
                        // throws after the handle has already been replaced.
                        if (CurrentStatus != Status.New)
                        {
                            throw new InvalidOperationException(string.Format("RasVpnConnector in invalid state; expected Status.New, found {0}",
                                CurrentStatus));
                        }
                        Server = server;
                        // Routes are re-added for the adopted connection. AddRoutes tolerates the
                        // already-exists errors this can cause.
                        AddRoutes();
                        Logger.Log(AlertLevels.Change,
                            "RasVPNConnector::ConnectToVPN");
                        CurrentStatus = Status.Connected;
                        OnConnectionStatus(ConnectionStatus.Connected, ConnectionSubStatus.Undefined);
                        // No dial callback exists for an adopted connection, so the monitor is the
                        // only source of later state changes.
                        StartConnectionMonitorThread();

                        return true;
                    }
                }
            }
            // False when enumeration failed (null) or no active connection has the configured
            // entry name.
            return false;
        }

        public override bool CheckForActiveConnection()
        {
            Logger.Log(AlertLevels.Debug,
                "RasVPNConnector: Checking for active connection");
            // Reflects only the connector's own status; RAS is not queried.
            return CurrentStatus == Status.Connected;
        }

        /// <summary>
        /// Hangs up every active RAS connection whose entry name matches, including ones this
        /// instance did not create. After each successful hangup it waits up to about 3 seconds for
        /// the handle to go invalid. Internal fields are reset directly, without status
        /// notifications or route cleanup.
        /// </summary>
        public override void KillOpenVpn()
        {
            RASCONN[] connections = GetActiveConnections();
            if (connections != null)
            {
                Logger.Log(AlertLevels.Debug,
                    string.Format("Found {0} existing RAS connections to disconnect", connections.Length));
                for (int i = 0; i < connections.Length; ++i)
                {
                    if (connections[i].szEntryName == _connectionName)
                    {
                        Logger.Log(AlertLevels.Debug,
                            string.Format("Attempting to disconnect connection {0}", i));
                        // disconnect
                        IntPtr hRasConn = connections[i].hrasconn;
                        // ReSharper disable once InconsistentNaming
                        uint retValue = RasNativeMethods.HangUp(hRasConn);

                        // Connections whose HangUp fails are skipped and left as they are.
                        if (retValue == 0)
                        {
                            DateTime waitStart = DateTime.UtcNow;
                            while (true)
                            {
                                if (DateTime.UtcNow - waitStart > TimeSpan.FromSeconds(3))
                                {
                                    Logger.Log(AlertLevels.Error, string.Format("RasHangUp failed to terminate the connection in a timely fashion. Returned {0}", retValue));
                                    break;
                                }

                                try
                                {
                                    var connState = GetConnectionStatus(hRasConn);
                                    Logger.Log(AlertLevels.Debug, string.Format("Checking state during disconnect found still-valid state: {0}", connState));
                                }
                                catch (RASErrorException rasErrorEx)
                                {
                                    if (rasErrorEx.Error == RASError.ERROR_INVALID_HANDLE)
                                    {
                                        Logger.Log(AlertLevels.Debug, string.Format("Found {0} -- that's what we're looking for!", rasErrorEx.Error));
                                        CurrentStatus = Status.Disconnected;
                                        break;
                                    }
                                    else
                                    {
                                        Logger.Log(AlertLevels.Debug, string.Format("Found {0}....  Something wrong?", rasErrorEx.Error));
                                    }
                                }
                                Thread.Sleep(500);
                            }
                            // The shared handle field is cleared even when the connection just
                            // hung up was a different one.
                            _connectionHandle = IntPtr.Zero;
                            // cleanup existing connection terminating
                            _connectionStatus = ConnectionStatus.Disconnected;
                            _connectionSubStatus = ConnectionSubStatus.Disconnected;
                            Logger.Log(AlertLevels.Change,
                                string.Format("RasVPNConnector::Disconnect Done. ConnectionHandle={0:x}, protocol={1})", hRasConn, Protocol));
                        }
                    }
                }
            }
        }

        public override void RunOptimizeMtuTest(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            Logger.Log(AlertLevels.Error, "RunOptimizeMtuTest called in RAS connector.");
            // The MTU test is not performed for RAS; the error event is raised at once so a caller
            // waiting for a result can go on.
            GetOptimizedMtuErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs()); // resume even though this isn't really an ovpn connection
        }

        public override void CancelOptimizeMtuTest()
        {
            Logger.Log(AlertLevels.Error, "CancelOptimizeMtuTest called in RAS connector.");
        }

        /// <summary>
        /// Estimates why the connection ended, in priority order: a stopped RasMan service; the
        /// last RAS code in the event log since disconnectTime; and a timing rule. For example,
        /// with ConnectionEnded 50 s after disconnectTime the guess is NormalDisconnect; a logged
        /// ERROR_USER_DISCONNECTION would still override that with UserRequested. If nothing better
        /// is found, the previously stored TerminationReason is returned.
        /// </summary>
        public override ConnectionTerminationAnalyticsReasons GetTerminationReason(DateTime disconnectTime)
        {
            // Defaults are registered only when nothing is registered yet, so implementations
            // registered elsewhere take precedence.
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<IServiceControllerFactory, ServiceControllerFactory>();
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<INativeMethods, NativeMethods>();
            IServiceControllerFactory serviceControllerFactory = this.Resolve<IServiceControllerFactory>();
            var sm = serviceControllerFactory.CreateServiceController("RasMan");
            // IsInstalled guards against reporting RasManDown when the service does not exist at
            // all.
            if (sm.IsInstalled() && sm.GetStatus() != ServiceControllerStatus.Running)
            {
                return ConnectionTerminationAnalyticsReasons.RasManDown;
            }

            // Stays ERROR_UNKNOWN when the log cannot be read or holds no parsable code, so the
            // switch below then has no effect.
            RASError lastRasErrorCode = RASError.ERROR_UNKNOWN;
            
            try
            {
                var reader = this.Resolve<IRasEventLogReader>();
                reader.FromTime = disconnectTime;

                var terminationCodes = reader.TerminationCodes;
                // The last code in the reader's order is treated as the final reason.
                var codeCandidate = terminationCodes.LastOrDefault();
                Logger.Log(AlertLevels.Debug, $"RasVPNConnector::GetTerminationReason selected last error code of {codeCandidate ?? "null"} from all error codes since disconnection: {terminationCodes}");

                RASError parsedCode;
                // Enum.TryParse accepts either a member name or a numeric string.
                if (codeCandidate != null && Enum.TryParse(codeCandidate, out parsedCode))
                {
                    lastRasErrorCode = parsedCode;
                }
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error, $"Failed to access event logs for RAS error code due to exception {e}. Relying on fall backs.");
            }

            var bestGuessFailureReason = ConnectionTerminationAnalyticsReasons.UnexpectedOtherReason;
            // Measures from disconnectTime to ConnectionEnded, or to now while ConnectionEnded is
            // unset. Thirty seconds gives UnexpectedOtherReason; forty or more gives
            // NormalDisconnect.
            var connectionDuration = (ConnectionEnded == DateTime.MinValue ? DateTime.Now : ConnectionEnded) - disconnectTime;
            if (connectionDuration >= TimeSpan.FromSeconds(40))
            {
                bestGuessFailureReason = ConnectionTerminationAnalyticsReasons.NormalDisconnect;
            }

            switch (lastRasErrorCode)
            {
                case RASError.ERROR_USER_DISCONNECTION:
                    bestGuessFailureReason = ConnectionTerminationAnalyticsReasons.UserRequested;
                    break;

                // A link failure replaces only the fallback guess, so an earlier NormalDisconnect
                // from the 40-second rule is kept.
                case RASError.ERROR_LINK_FAILURE:
                    if (bestGuessFailureReason == ConnectionTerminationAnalyticsReasons.UnexpectedOtherReason)
                    {
                        bestGuessFailureReason = ConnectionTerminationAnalyticsReasons.LinkFailure;
                    }
                    break;
            }

            if (bestGuessFailureReason != ConnectionTerminationAnalyticsReasons.UnexpectedOtherReason)
            {
                return bestGuessFailureReason;
            }

            // Reached only while the guess is still UnexpectedOtherReason; the reason stored by
            // SetTerminationReason wins.
            return TerminationReason;
        }

        /// <summary>
        /// Raised by the connectivity monitor subscribed in ConnectToVPN. It feeds a fixed error
        /// code, with the general message resolver and state Connected, into the shared error path.
        /// </summary>
        private void ConnectivityMonitor_LostConnectivity(object sender, EventArgs e)
        {
            Logger.Log(AlertLevels.Info, "RasVPN connector terminating reconnection after report of lost connectivity");
            // Whether this disconnects depends on the error type the code maps to, as checked in
            // OnConnectionError.
            OnConnectionError(new ConnectionErrorEventArgs(6052, new GeneralVpnErrorMessageResolver(), ConnectionStatus.Connected));
        }

        private void OnDesyncDetected()
        {
            DesyncDetected?.Invoke(this, null);
        }

        /// <summary>
        /// Central error path. It notifies subscribers, and for real failures also records a
        /// termination reason and disconnects. Handlers run on the thread pool, so the RAS callback
        /// or monitor thread that called in does not wait for them.
        /// </summary>
        private void OnConnectionError(ConnectionErrorEventArgs e)
        {
            // The delegate is copied first, so a concurrent unsubscribe or Dispose clearing the
            // event cannot null it between the check and the call.
            var handler = ConnectionError;
            if (handler != null)
            {
                Task.Run(() => handler(this, e));
            }

            // Success and AlreadyConnected go only to subscribers and leave the connection and
            // termination reason untouched.
            if (e.ConnectionError.ErrorType != ConnectionErrorType.Success && e.ConnectionError.ErrorType != ConnectionErrorType.AlreadyConnected)
            {
                var rasError = e.ConnectionError.Code.ToRasError();
                var errorName = (rasError.ToString() ?? "");
                // These four codes get fixed labels in place of the enum name.
                switch ((int)rasError)
                {
                    case 1168: errorName = "NOT_FOUND"; break;
                    case 1231: errorName = "NETWORK_UNREACHABLE"; break;
                    case 1232: errorName = "HOST_UNREACHABLE"; break;
                    case 2250: errorName = "NOT_CONNECTED"; break;
                }

                // This check runs after the switch, so a code missing from RASError ends up as
                // "Unknown Error" even if the switch gave it a label.
                if (!Enum.IsDefined(typeof(RASError), e.ConnectionError.Code))
                {
                    errorName = "Unknown Error";
                }
                // The detail string reads as name and code, for example "HOST_UNREACHABLE ( 1232
                // )" for code 1232 when RASError defines it.
                SetTerminationReason(FigureOutTerminationReason(e.ConnectionError), $"{errorName} ( {e.ConnectionError.Code} )");
                Logger.Log(AlertLevels.Error,
                    string.Format("RasVPNConnector::OnConnectionError. Error: '{0}', Message: '{1}'",
                        e.ConnectionError.Code, e.ConnectionError.Message));
                // Disconnect is not marked as intended, so the reason just recorded is not
                // replaced by UserRequested.
                Disconnect();
            }
        }

        /// <summary>
        /// Maps the connector's own status to the public enum. New and every unlisted status, such
        /// as Failed or Disconnected, map to Disconnected.
        /// </summary>
        private static ConnectionStatus StatusToConnectionStatus(Status status)
        {
            switch (status)
            {
                case Status.New:
                    return ConnectionStatus.Disconnected;

                case Status.Connecting:
                    return ConnectionStatus.Connecting;

                case Status.Connected:
                    return ConnectionStatus.Connected;

                case Status.Disconnecting:
                    return ConnectionStatus.Disconnecting;

                default:
                    return ConnectionStatus.Disconnected;
            }
        }

        // returns null on error
        private RASCONN[] GetActiveConnections()
        {
            // A validation result of 123 stops enumeration and yields null; any other result
            // continues.
            var validateError = RasNativeMethods.ValidateEntryName(null, _connectionName);
            if (validateError == 123)
            {
                Logger.Log(AlertLevels.Error,
                    string.Format("RasVPNConnector::BuildRASEntry RasValidateEntryName call failed: {0}", validateError));
                return null;
            }
            // The first call uses a one-element buffer to learn how many connections exist. A
            // result of 603 means a larger buffer is needed, and connectionCount then holds the
            // required count.
            RASCONN[] rasCons = new RASCONN[1];
            rasCons[0].dwSize = Marshal.SizeOf(typeof(RASCONN));
            // size starts as the byte size of one element. The first call updates it to the bytes
            // needed, and the second call reuses it.
            int size = Marshal.SizeOf(typeof(RASCONN));
            int connectionCount;
            var stat = RasNativeMethods.EnumConnections(rasCons, ref size, out connectionCount);
            // Success on the first call also rebuilds the array, so the returned array always has
            // exactly connectionCount elements, possibly zero.
            if (stat == (int)RASError.ERROR_BUFFER_TOO_SMALL || stat == 0)
            {
                rasCons = new RASCONN[connectionCount];
                for (int i = 0; i < rasCons.Length; ++i)
                {
                    // RAS requires dwSize in each element to identify the structure version.
                    rasCons[i].dwSize = Marshal.SizeOf(typeof(RASCONN));
                }
                int numRasCons;
                stat = RasNativeMethods.EnumConnections(rasCons, ref size, out numRasCons);
                if (stat == 0)
                {
                    return rasCons;
                }
            }
            // Any other status from either call returns null, which callers treat as no
            // connections.
            return null;
        }

        /// <summary>
        /// Reads the RAS state of a handle through an unmanaged RASCONNSTATUS buffer. A zero handle
        /// returns Disconnected without a native call. A nonzero result throws RASErrorException.
        /// For ERROR_INVALID_HANDLE while Connected, it first stamps ConnectionEnded and
        /// disconnects. Other exceptions are logged and the struct's current state is returned.
        /// </summary>
        private RASCONNSTATE GetConnectionStatus(IntPtr connectionHandle)
        {
            if (connectionHandle == IntPtr.Zero)
            {
                Logger.Log(AlertLevels.Error, "RasVPNConnector::GetConnectionStatus ERROR: Connection handle was null!");
                return RASCONNSTATE.Disconnected;
            }

            // dwSize must be set before the call, because RAS uses it to recognise the structure
            // layout.
            int iRasConnectionStatusSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
            RASCONNSTATUS rasConnectionStatus = new RASCONNSTATUS()
            {
                dwSize = iRasConnectionStatusSize
            };
            IntPtr rasConnectionStatusPtr = IntPtr.Zero;

            try
            {
                rasConnectionStatusPtr = Marshal.AllocHGlobal(iRasConnectionStatusSize);
                Marshal.StructureToPtr(rasConnectionStatus, rasConnectionStatusPtr, true);
                int result = RasNativeMethods.GetConnectStatus(connectionHandle, rasConnectionStatusPtr);

                // The buffer is read back even when the call failed, so dwError can still be
                // logged below.
                rasConnectionStatus = (RASCONNSTATUS)Marshal.PtrToStructure(rasConnectionStatusPtr, typeof(RASCONNSTATUS));

                // Log errors found in dwError field of RASCONNSTATUS
                if (!rasConnectionStatus.dwError.Equals(_previousConnectionStatusError) && !rasConnectionStatus.dwError.Equals(0))
                {
                    // Only a change to a new nonzero dwError is logged. The stored value is never
                    // reset to zero here, so it persists for the monitor's timeout and error
                    // reporting.
                    Logger.Log(AlertLevels.Warn,
                        string.Format("RASCONNSTATUS: dwError:{0}; {1}", rasConnectionStatus.dwError, rasConnectionStatus.dwError.ToRasError()));
                    _previousConnectionStatusError = rasConnectionStatus.dwError;
                }

                if (result != 0)
                {
                    var rasError = result.ToRasError();
                    Logger.Log(AlertLevels.Error,
                        string.Format("RasVPNConnector::GetConnectionStatus Error: {0}", result));
                    if (rasError == RASError.ERROR_INVALID_HANDLE)
                    {
                        Logger.Log(AlertLevels.Debug,
                            string.Format("RasVPNConnector::GetConnectionStatus caught {0}.", RASError.ERROR_INVALID_HANDLE));
                        // Only a Connected connector disconnects here. Disconnect's own polling
                        // runs in Disconnecting state and just gets the exception, which avoids
                        // recursion.
                        if (CurrentStatus == Status.Connected)
                        {
                            if (ConnectionEnded == DateTime.MinValue)
                            {
                                ConnectionEnded = DateTime.Now;
                            }
                            Disconnect(false);
                        }
                    }
                    throw new RASErrorException(rasError);
                }
            }
            catch (RASErrorException)
            {
                // Rethrown so the general handler below does not swallow it; Disconnect and the
                // monitor depend on seeing ERROR_INVALID_HANDLE.
                throw;
            }
            catch (Exception e)
            {
                // Non-RAS failures such as marshalling errors are only logged, and the method
                // falls through to return a state.
                Logger.Log(AlertLevels.Error,
                    "RasVPNConnector::GetConnectionStatus Error: " + e.Message);
            }
            finally
            {
                if (rasConnectionStatusPtr != IntPtr.Zero)
                {
                    // Freed on every path, including both rethrown and swallowed exceptions.
                    Marshal.FreeHGlobal(rasConnectionStatusPtr);
                }
            }
            // After a swallowed exception, this is whatever state the struct held at that point.
            return rasConnectionStatus.rasconnstate;
        }

        /// <summary>
        /// Raises StateChanging for a new status pair and records it. Repeats of the current pair
        /// are dropped. After disposal the state is set to Disconnected silently. An
        /// InvalidOperationException from a handler leaves the stored state unchanged and is passed
        /// to ExceptionThrown.
        /// </summary>
        private void OnConnectionStatus(ConnectionStatus state, ConnectionSubStatus subState)
        {
            {
                if (_connectionStatus == state && _connectionSubStatus == subState) return;
                if (IsDisposed)
                {
                    _connectionStatus = ConnectionStatus.Disconnected;
                    _connectionSubStatus = ConnectionSubStatus.Disconnected;
                    return;
                }
                try
                {
                    // Handlers run synchronously before the fields change. If one rejects the
                    // transition, nothing is recorded, so the same transition can be raised again
                    // later.
                    OnStatusChanging(state, subState);
                    _connectionStatus = state;
                    _connectionSubStatus = subState;
                }
                catch (InvalidOperationException err)
                {
                    Logger.Log(AlertLevels.Debug,
                        string.Format("RasVPNConnector::OnConnectionState ConnectionStateChange from {0} to {1} invalid",
                            _connectionStatus, state));
                    ExceptionThrown?.Invoke(err);
                }
            }
        }

        protected void OnStatusChanging(ConnectionStatus status, ConnectionSubStatus subStatus)
        {
            StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(new ConnectionState(status, subStatus)));
        }

        private ConnectionTerminationAnalyticsReasons FigureOutTerminationReason(ConnectionError connectionError)
        {
            // The numeric code is reinterpreted as RASError, mapped to an error type, and then to
            // an analytics reason by the base class.
            return TerminationReasonFromErrorType(((RASError)connectionError.Code).ToConnectionErrorType());
        }

        /// <summary>
        /// Sets Connecting, then starts the RAS dial with OnRasDial2 as callback, then starts the
        /// monitor and the connectivity watcher. Returns Dial's code, which only says whether the
        /// dial started. credential must not be null, because its user name and password are copied
        /// into RASDIALPARAMS.
        /// </summary>
        private int ConnectToVPN(NetworkCredential credential)
        {
            Logger.Log(AlertLevels.Change,
                "RasVPNConnector::ConnectToVPN");
            // Status must be Connecting before dialing, because OnRasDial2 ignores callbacks in
            // any other state.
            CurrentStatus = Status.Connecting;
            OnConnectionStatus(ConnectionStatus.Connecting, ConnectionSubStatus.Undefined);
            int size = Marshal.SizeOf(typeof(RASDIALPARAMS));
            var rasDialParams = new RASDIALPARAMS
            {
                dwSize = size,
                szEntryName = _connectionName,
                szUserName = credential.UserName,
                szPassword = credential.Password
            };
            IntPtr rasDialParamsPtr = IntPtr.Zero;
            IntPtr notificationHandle = IntPtr.Zero;
            try
            {
                rasDialParamsPtr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(rasDialParams, rasDialParamsPtr, true);

                rasDialDelegate = OnRasDial2;
                // Null phonebook and extensions arguments make RAS use its defaults; the entry is
                // chosen by szEntryName.
                var code = (int)RasNativeMethods.Dial(null, null, rasDialParamsPtr, 2,
                    rasDialDelegate, ref notificationHandle);
                // The handle comes back through the ref argument and is stored even when code is
                // nonzero. The monitor start below refuses a zero handle.
                _connectionHandle = notificationHandle;

                // Started whatever the dial code is, so the monitor covers state changes that the
                // callback might miss.
                StartConnectionMonitorThread();

                var connectivityMonitor = this.Resolve<IConnectivityMonitor>();
                connectivityMonitor.Start();
                // The handler is attached after Start, so loss reported during Start itself is not
                // seen here.
                connectivityMonitor.LostConnectivity += ConnectivityMonitor_LostConnectivity;

                Logger.Log(AlertLevels.Debug,
                    string.Format("RasDial complete, ConnectionHandle={0:x}, errorCode={1}",
                        _connectionHandle, code));
                return code;
            }
            finally
            {
                // Freed in finally, so the buffer is released even when Dial, the monitor start or
                // the resolve throws.
                if (rasDialParamsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(rasDialParamsPtr);
                }
            }
        }

        /// <summary>
        /// Builds the entry for the server's IKEv2 host name, restricts it to IKEv2 and saves it
        /// under _connectionName. Returns BuildRASEntry's error or SetEntryProperties' result; 0
        /// means the entry is ready to dial.
        /// </summary>
        private int CreateIKEv2(IVpnServer server)
        {
            Logger.Log(AlertLevels.Debug,
                "Creating RAS Connection to: " + server.GetIpFor(Protocol.IKEv2) +
                string.Format(" ({0}) Protocol: {1} DNS Overrides: {2}, {3}", server.GetFqdnFor(Protocol.IKEv2), Protocol,
                    DnsIpAddress, DnsIpAddressAlt));
            RASENTRY rasentry;
            int error = BuildRASEntry(out rasentry, server.GetFqdnFor(Protocol.IKEv2));
            if (error != 0)
            {
                return error;
            }
            rasentry.dwVpnStrategy = (int)RASVpnStrategy.IkeV2Only;
            // A null phonebook path makes RAS write the entry to the default phonebook.
            return (int)RasNativeMethods.SetEntryProperties(null, _connectionName, ref rasentry, rasentry.dwSize, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Fills a RASENTRY for a VPN entry that reaches connserver. Returns 0 on success, passes
        /// through a validation result of 123, and returns 1001 when the size probe does not answer
        /// ERROR_BUFFER_TOO_SMALL. Only the fields set here are populated; everything else stays at
        /// its default.
        /// </summary>
        private int BuildRASEntry(out RASENTRY rasentry, string connserver)
        {
            uint entrySize = 0;
            rasentry = new RASENTRY();

            // This is just a check of connection name validity -- it only makes sense
            // for new connections, which is nonsensical.  (We still check before deleting,
            // but we should be checking it on connect instead.)
            int errorCode = RasNativeMethods.ValidateEntryName(null, _connectionName);
            if (errorCode == 123)
            {
                Logger.Log(AlertLevels.Error,
                    string.Format("RasVPNConnector::BuildRASEntry RasValidateEntryName call failed: {0}", errorCode));
                return errorCode;
            }

            // Called with no buffer only to learn, in entrySize, the RASENTRY size this system
            // expects.
            errorCode = (int)RasNativeMethods.GetEntryProperties(null, null, IntPtr.Zero, ref entrySize, IntPtr.Zero,
                    IntPtr.Zero);

            // Any other result, including success, counts as failure, because without the size RAS
            // cannot accept the struct.
            if (errorCode != (int)RASError.ERROR_BUFFER_TOO_SMALL)
            {
                Logger.Log(AlertLevels.Error,
                    "RasVPNConnector::BuildRASEntry RasGetEntryProperties call did NOT return ERROR_BUFFER_TOO_SMALL.  Instead: " +
                    errorCode);
                return 1001;
            }

            // dwSize takes the size the system reported, not Marshal.SizeOf.
            rasentry.dwSize = (int)entrySize;

            // tells us what other information is relevant and necessary 
            // according to the type we select.
            rasentry.dwType = 0x2;  // VPN
            rasentry.dwEncryptionType = 0x1;
            rasentry.dwfNetProtocols = (int)RASNetworkProtocol.Ip;
            rasentry.dwFramingProtocol = (int)RASFramingProtocol.Ppp;

            // get that SpecificNameServers option in there
            RASEntryOptions fOptions = RASEntryOptions.RequireEAP;

            // Either DNS override switches on SpecificNameServers; each address is written only
            // when it is set.
            if (DnsIpAddress != null | DnsIpAddressAlt != null)
            {
                Logger.Log(AlertLevels.Debug, "Applying user DNS to RAS entry");
                fOptions = fOptions | RASEntryOptions.SpecificNameServers;
                if (DnsIpAddress != null) rasentry.ipaddrDns = new RASIPAddr(DnsIpAddress);
                if (DnsIpAddressAlt != null) rasentry.ipaddrDnsAlt = new RASIPAddr(DnsIpAddressAlt);
            }

            rasentry.dwfOptions = (uint)fOptions;

            rasentry.dwfOptions2 = 2052;

            // device type: Set to RASDT_Vpn (VPN Device) so we can set our own settings
            rasentry.szDeviceType = "vpn";

            rasentry.dwCustomAuthKey = 26;

            // The device name reuses the entry name.
            rasentry.szDeviceName = _connectionName;

            // For a VPN entry this field holds the server host name that RAS dials.
            rasentry.szLocalPhoneNumber = connserver;

            return 0;
        }

        /// <summary>
        /// Overload for native RAS codes; it pairs them with the RAS message resolver.
        /// </summary>
        private void OnConnectionError(int errorCode, ConnectionStatus state)
        {
            OnConnectionError(new ConnectionErrorEventArgs(errorCode, new RasErrorMessageResolver(), state));
        }

        /// <summary>
        /// Turns RAS dial stages into progress events. PortOpened raises FirstPacketSent, the
        /// device-connected states raise FirstReplyRecieved, and the authentication stages raise
        /// HandshakeSucceeded. The listed no-op cases and every unlisted state raise nothing. The
        /// callback invokes this for every state it receives, while the monitor invokes it only
        /// when the polled state changes.
        /// </summary>
        public void InvokeActionsForRasConnState(RASCONNSTATE rasConnState)
        {
            switch (rasConnState)
            {
                case RASCONNSTATE.PortOpened:
                    FirstPacketSent?.Invoke();
                    break;
                case RASCONNSTATE.DeviceConnected:
                case RASCONNSTATE.AllDevicesConnected:
                    FirstReplyRecieved?.Invoke();
                    break;
                case RASCONNSTATE.Authenticate:
                case RASCONNSTATE.AuthNotify:
                case RASCONNSTATE.AuthRetry:
                case RASCONNSTATE.AuthProject:
                case RASCONNSTATE.AuthLinkSpeed:
                case RASCONNSTATE.AuthAck:
                case RASCONNSTATE.RetryAuthentication:
                    HandshakeSucceeded?.Invoke();
                    break;
                case RASCONNSTATE.ConnectDevice:
                case RASCONNSTATE.AuthCallback:
                case RASCONNSTATE.AuthChangePassword:
                    break;
            }
        }

        /// <summary>
        /// Acts on a RAS state depending on the connector's own status. While Connecting, it
        /// updates the substatus, completes the connection, or disconnects. While Connected, only a
        /// drop matters. Any other status is logged and ignored. Callers do not await it, so the
        /// DNS step runs on after they return.
        /// </summary>
        private async Task ProcessRasConnState(RASCONNSTATE rasConnState)
        {
            var rasStatus = rasConnState.ToConnectionStatus();
            switch (CurrentStatus)
            {
                case Status.Connecting:
                    switch (rasStatus)
                    {
                        case ConnectionStatus.Connecting:
                            OnConnectionStatus(ConnectionStatus.Connecting, rasConnState.ToConnectionSubState());
                            break;

                        case ConnectionStatus.Connected:
                            
                            // A route failure is reported through ExceptionThrown but does not
                            // stop the switch to Connected.
                            try
                            {
                                AddRoutes();
                            }
                            catch (Exception err)
                            {
                                Logger.Log(AlertLevels.Error,
                                    $"{nameof(ProcessRasConnState)} unable to add rotues: {err}");
                                ExceptionThrown?.Invoke(err);
                            }
                            Logger.Log(AlertLevels.Debug,
                                string.Format("RasVPNConnector::ProcessRasConnState received a state indicating {0}; we are connected!", rasStatus));
                            // Once CurrentStatus is Connected, a later Connected report from the
                            // callback or the monitor lands in the no-op branch below, so routes
                            // and DNS are not applied again.
                            CurrentStatus = Status.Connected;
                            OnConnectionStatus(ConnectionStatus.Connected, ConnectionSubStatus.Connected);

                            var dns = DnsIpAddress;
                            // Static DNS is pushed only when a primary override exists. The list
                            // holds the primary address and then the alternate.
                            if (dns != null)
                            {
                                var ips = new List<IPAddress>();
                                ips.Add(dns);
                                ips.Add(DnsIpAddressAlt);
                                // Uses the monitor's cancellation token, so Dispose also cancels a
                                // DNS update still in progress.
                                await Dns.SetStaticDnsServersForInterface(GetRASNetworkInterface(), ips, _rasConnectionMonitorCancellationToken);
                            }
                            break;

                        case ConnectionStatus.Disconnected:
                        case ConnectionStatus.Disconnecting:
                            Logger.Log(AlertLevels.Debug,
                                string.Format("RasVPNConnector::ProcessRasConnState received a state indicating {0};",
                                    rasStatus) +
                                " calling Disconnect for cleanup and TERMINATING monitoring thread.");
                            // A drop during connecting goes through the normal disconnect path,
                            // which also clears handle and routes.
                            Disconnect();
                            break;

                        default:
                            Logger.Log(AlertLevels.Debug,
                                string.Format("RasVPNConnector::ProcessRasConnState received unknown state {0}; ignoring.",
                                    rasStatus));
                            break;
                    }
                    break;

                case Status.Connected:
                    switch (rasStatus)
                    {
                        case ConnectionStatus.Connected:
                            // Already connected: nothing to do.
                            break;
                        case ConnectionStatus.Connecting:
                            Logger.Log(AlertLevels.Debug,
                                string.Format("RasVPNConnector::ProcessRasConnState received a state indicating {0}({1}).", rasStatus, rasConnState.ToConnectionSubState()) +
                                " Ignoring because we are already connected!");
                            break;

                        case ConnectionStatus.Disconnected:
                        case ConnectionStatus.Disconnecting:
                            Logger.Log(AlertLevels.Debug,
                                string.Format("RasVPNConnector::HandleRasConnState received a state indicating {0}. Calling Disconnect for cleanup.",
                                    rasStatus));

                            // A drop after connecting is cleaned up the same way; the monitor
                            // exits on its next poll when the handle is invalid.
                            Disconnect();
                            break;

                        default:
                            Logger.Log(AlertLevels.Debug,
                                string.Format("RasVPNConnector::HandleRasConnState ignoring unknown state {0}.",
                                    rasStatus));
                            break;
                    }
                    break;

                default:
                    // Status New, Failed, Disconnecting or Disconnected: RAS state reports are
                    // only logged.
                    Logger.Log(AlertLevels.Error,
                        string.Format("RasVPNConnector::HandleRasConnState ignoring state {0}.",
                            CurrentStatus));
                    break;
            }
        }

        /// <summary>
        /// Finds the adapter for the entry by a case-insensitive prefix match of its description
        /// against _connectionName. Returns null when no adapter matches or the adapter list is
        /// unavailable.
        /// </summary>
        private NetworkInterface GetRASNetworkInterface()
        {
            var networkInterfaces = this.Resolve<IAvailability>().GetAllNetworkInterfacesOrNull();

            return networkInterfaces?.FirstOrDefault(i => i.Description.StartsWith(_connectionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// RAS dial callback. Returning true keeps notifications coming and false stops them. It
        /// acts only while Connecting or Connected, so callbacks arriving after a disconnect or
        /// failure are logged and stop further notifications.
        /// </summary>
        private bool OnRasDial2(IntPtr callbackId, int subEntry, IntPtr hRasConn, int msg, RASCONNSTATE rascs, int errorCode, int extendedError)
        {
            if (CurrentStatus == Status.Connecting || CurrentStatus == Status.Connected)
            {
                Logger.Log(AlertLevels.Change,
                    string.Format("RasVPNConnector::OnRasDial2 RASCONNSTATE = {0}", rascs));
                switch (errorCode)
                {
                    case 0:
                    // A remote disconnection is treated as a state report, not an error. Its
                    // Disconnected state then goes through ProcessRasConnState to Disconnect.
                    case (int)RASError.ERROR_REMOTE_DISCONNECTION:
                        InvokeActionsForRasConnState(rascs);
                        // Not awaited; the callback returns as soon as the synchronous part of
                        // processing finishes.
                        ProcessRasConnState(rascs);
                        break;

                    default:
                        Logger.Log(AlertLevels.Error,
                            string.Format("RasVPNConnector::OnRasDial2 Error = {0}", errorCode));
                        // Any other code fails the attempt through the shared error path and stops
                        // further callbacks.
                        OnConnectionError(errorCode, ConnectionStatus.Connecting);
                        return false;
                }
                return true;
            }

            // ignore, likely task cancellation
            Logger.Log(AlertLevels.Change,
                string.Format("RasVPNConnector::OnRasDial2 RASCONNSTATE = {0} (ignored since we're in the {1} state)", rascs, CurrentStatus));
            return false;
        }

        /// <summary>
        /// Monitor loop run on the thread pool. It wakes on the RAS state event or a timeout, polls
        /// the handle's state, raises progress events while connecting, and passes every state to
        /// ProcessRasConnState. A RASErrorException is handled and ends the loop. Other exceptions
        /// are logged and polling continues. Cancellation from Dispose also ends it.
        /// </summary>
        private void ConnectionMonitorThread()
        {
            var invalidHandleCount = 0;
            _monitorThreadStartTime = DateTime.Now;
            var currentConnectionHandle = _connectionHandle;
            // -1 is outside the polled states, so the first state seen counts as a change and
            // raises its progress event.
            var previousState = (RASCONNSTATE) (-1);
            Logger.Log(AlertLevels.Debug,
                    $"Monitor Thread Running Connectionhandle={_connectionHandle}");
            while (!_rasConnectionMonitorCancellationToken.IsCancellationRequested)
            {
                // The loop always polls the current field, so after an outside change it follows
                // the new handle instead of the one it started with.
                if (currentConnectionHandle != _connectionHandle)
                {
                    // This means some other thread changed _connectionHandle
                    Logger.Log(AlertLevels.Error,
                        string.Format("RasVPNConnector::ConnectionMonitorThread Handle changed after thread start. handle is now {0}", _connectionHandle));
                    currentConnectionHandle = _connectionHandle;
                }

                // Disposal is only logged; the loop keeps going until the token is cancelled.
                if (IsDisposed)
                {
                    Logger.Log(AlertLevels.Error,
                        "RasVPNConnector::ConnectionMonitorThread Connector is disposed but the monitor thread is still running");
                }
                try
                {
                    // Polls every 100 ms while connecting, or after an invalid-handle result, and
                    // every 5 seconds otherwise. The wait result is ignored, so a RAS signal,
                    // Dispose's Set and a timeout all lead to the same poll.
                    _rasConnectionMonitorResetEvent.WaitOne((CurrentStatus == Status.Connecting || invalidHandleCount > 0) ? 100 : 5000);

                    var currentState = GetConnectionStatus(_connectionHandle);
                    if (CurrentStatus == Status.Connecting)
                    {
                        var status = currentState.ToConnectionStatus();
                        // Progress events are raised only when the state changes, unlike the
                        // callback path.
                        if (previousState != currentState)
                        {
                            InvokeActionsForRasConnState(currentState);
                        }
                        previousState = currentState;
                        if (status == ConnectionStatus.Connecting)
                        {
                            OnConnectionStatus(ConnectionStatus.Connecting, currentState.ToConnectionSubState());
                            // Example: the loop started at time t, the state is still Connecting
                            // at t+91 s, and a dwError was seen, so the stored error is thrown and
                            // reported by the catch below. With no dwError, connecting is watched
                            // with no limit.
                            if (DateTime.Now - _monitorThreadStartTime > ConnectingTimeout && _previousConnectionStatusError != 0)
                            {
                                Logger.Log(AlertLevels.Error,
                                    "RasVPNConnector::ConnectionMonitorThread connecting not completing in a timely manner." +
                                    $" Throwing last connection status error: {_previousConnectionStatusError}.");
                                throw new RASErrorException(_previousConnectionStatusError.ToRasError());
                            }
                        }
                        else if (status == ConnectionStatus.Connected)
                        {
                            // The connected event is handled below; the loop goes on watching for
                            // a later drop.
                        }
                    }
                    // Every polled state is passed on. While Connected, a Connected poll is a
                    // no-op; a drop leads to Disconnect.
                    ProcessRasConnState(currentState);
                    invalidHandleCount = 0;
                    // A successful poll clears the end time stamped by an earlier invalid-handle
                    // result.
                    ConnectionEnded = DateTime.MinValue;
                }
                catch (RASErrorException rasErrEx)
                {
                    // The counter is incremented only for ERROR_INVALID_HANDLE, because of
                    // short-circuit evaluation. Any other error goes to the branch below.
                    if (rasErrEx.Error == RASError.ERROR_INVALID_HANDLE && ++invalidHandleCount < 20)
                    {
                        // The first moment the handle was seen as invalid becomes the end time,
                        // unless one is already set.
                        if (ConnectionEnded == DateTime.MinValue)
                        {
                            ConnectionEnded = DateTime.Now;
                        }

                        Logger.Log(AlertLevels.Debug,
                            $"ConnectionMonitorThread caught {rasErrEx.Error}, invalidHandleCount {invalidHandleCount}.");
                        if (CurrentStatus == Status.Connected)
                        {
                            Disconnect(false);
                        }
                    }
                    else if (CurrentStatus == Status.Connecting || CurrentStatus == Status.Connected)
                    {
                        // The last nonzero dwError is reported in preference to the exception's
                        // own code, together with the last reported connection status.
                        if (_previousConnectionStatusError != 0)
                        {
                            Logger.Log(AlertLevels.Debug,
                                $"HandleRasErrorException sees current state of {CurrentStatus};" +
                                $" calling Disconnect due to {rasErrEx.Error} with connection status error: {_previousConnectionStatusError}");

                            OnConnectionError(_previousConnectionStatusError, _connectionStatus);
                        }
                        else
                        {
                            Logger.Log(AlertLevels.Debug,
                                $"HandleRasErrorException sees current state of {CurrentStatus}; calling Disconnect due to {rasErrEx.Error}");

                            OnConnectionError((int)rasErrEx.Error, StatusToConnectionStatus(CurrentStatus));
                        }
                    }
                    Logger.Log(AlertLevels.Debug, $"ConnectionMonitorThread caught {rasErrEx.Error}, terminating thread in state {CurrentStatus}");
                    break; // Break out of the loop; end this thread
                }
                catch (Exception generalEx)
                {
                    // Non-RAS exceptions do not end monitoring; the next pass waits and polls
                    // again.
                    Logger.Log(AlertLevels.Error,
                        $"An error occurred in RAS monitoring thread: {generalEx}");
                }
            }
        }

        /// <summary>
        /// Installs the split routes and records them in _installedRoutes for CleanupRoutes.
        /// ExternalException results 2 and 5010 are logged as warnings, and nothing is recorded for
        /// that call. Any other exception reaches the caller.
        /// </summary>
        private void AddRoutes()
        {
            IEnumerable<MIB_IPFORWARDROW> currentInstalledRoutes = null;

            try
            {
                currentInstalledRoutes = AddRasRoutes();
            }
            catch (ExternalException e)
            {
                if (e.HResult == 2 || e.HResult == 5010)
                {
                    // The "already exists" error is thrown if the adapter already has a route for the default gateway, and it's expected in the case of the resume that occurs after opening a new debug console window.
                    Logger.Log(AlertLevels.Warn, $"Error adding routes for a RAS connection: {e}");
                }
                else
                {
                    throw;
                }
            }
            if (currentInstalledRoutes != null)
            {
                // The list is appended to, not replaced, so routes from an earlier call stay
                // tracked until cleanup.
                _installedRoutes.AddRange(currentInstalledRoutes);
            }
        }

        public IEnumerable<MIB_IPFORWARDROW> AddRasRoutes()
        {
            var rasAdapterIndex = GetFenlatecRasInterfaceIndex();
            var rasAdapterMetric = RouteHelper.GetInterfaceMetric(rasAdapterIndex);

            var zeroAddress = new IPAddress(0);
            var halfwayPointAddress = IPAddress.Parse("128.0.0.0");
            Logger.Log(AlertLevels.Debug, "Creating lower half route for VelneLor PPP adapter");
            // The metric is one above the adapter's own; an adapter metric of 25 gives routes with
            // metric 26.
            var lowerRoute = RouteHelper.CreateRoute(zeroAddress, halfwayPointAddress, zeroAddress, (uint)rasAdapterIndex, (uint)(rasAdapterMetric + 1));
            Logger.Log(AlertLevels.Debug, "Creating upper half route for VelneLor PPP adapter");
            var upperRoute = RouteHelper.CreateRoute(halfwayPointAddress, halfwayPointAddress, zeroAddress, (uint)rasAdapterIndex, (uint)(rasAdapterMetric + 1));
            Logger.Log(AlertLevels.Debug, "Routes for VelneLor PPP adapter created successfully");
            // Returned so AddRoutes can track them for removal; nothing here removes them.
            var routes = new List<MIB_IPFORWARDROW>() { lowerRoute, upperRoute };
            return routes;
        }

        private int GetFenlatecRasInterfaceIndex()
        {
            // The adapter must be PPP with description "VelneLor". If none matches, FirstOrDefault
            // yields index 0.
            return RouteHelper.GetCurrentAdapters().Where((a) => a.TypeString == "PPP" && a.Description == "VelneLor").Select((a) => a.Index).FirstOrDefault();
        }

        /// <summary>
        /// Removes every recorded route. ExternalException 1168 is logged as a route that is
        /// already gone, and any other failure as an error. The list is cleared afterwards in every
        /// case, so failed removals are not retried.
        /// </summary>
        private void CleanupRoutes()
        {
            // Resolved again from the service locator here instead of using the static RouteHelper
            // field.
            var routeManager = ServiceLocator.Default.ResolveType<IRouteHelper>();
            // Iterates over a copy, so the list itself is not enumerated while removals run.
            foreach (var route in _installedRoutes.ToArray())
            {
                try
                {
                    routeManager.RemoveRoute(route);
                }
                catch (ExternalException e)
                {
                    if (e.HResult == 1168)
                    {
                        Logger.Log(AlertLevels.Change, $"Removing route failed, probably because it already doesn't exist: {e}");
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Error, $"Removing route for RAS failed: {e}");
                    }
                }
            }
            _installedRoutes.Clear();
        }

        /// <summary>
        /// Starts the monitor only once per instance and only with a live handle. A named event is
        /// registered for RAS connection-state notifications on the handle, then wrapped in the
        /// AutoResetEvent the loop waits on, and the loop is started on the thread pool.
        /// </summary>
        private void StartConnectionMonitorThread()
        {
            if (_connectionHandle == IntPtr.Zero)
            {
                Logger.Log(AlertLevels.Error,
                    "Unable to start connection monitoring thread, connection handle was 0");
                return;
            }
            // A nonzero event handle means a monitor was already started; only Dispose resets it.
            if (_rasConnectionMonitorEventHandle != IntPtr.Zero)
            {
                Logger.Log(AlertLevels.Error,
                    "Connection montioring thread already started, skipping start request");
                return;
            }
            _rasConnectionMonitorEventHandle =
                RasNativeMethods.K32CreateEvent(IntPtr.Zero, false, false, ConnectionStateEventName);
            RasNativeMethods.ConnectionNotification(_connectionHandle, _rasConnectionMonitorEventHandle,
                RASNotification.ConnectionState);
            // The SafeWaitHandle is created owning the native handle, so the wrapper releases it
            // when the wrapper is released.
            _rasConnectionMonitorResetEvent = new AutoResetEvent(false)
            {
                SafeWaitHandle = new SafeWaitHandle(_rasConnectionMonitorEventHandle, true)
            };
            // The token is captured before the loop starts, so the loop checks the same source
            // that Dispose cancels.
            _rasConnectionMonitorCancellationToken = _rasConnectionMonitorCancellationTokenSource.Token;
            Task.Run((Action)ConnectionMonitorThread);
        }

        /// <summary>
        /// Shuts down in order: cancel the monitor, wake it so it sees the cancellation, drop the
        /// event references, disconnect if still active, then clear all subscribers. doDispose is
        /// true on every call in this class.
        /// </summary>
        private void Dispose(bool doDispose)
        {
            if (doDispose)
            {
                GC.SuppressFinalize(this);
                _rasConnectionMonitorCancellationTokenSource.Cancel();
                // Setting the event ends the monitor's current wait at once, instead of after up
                // to 5 seconds.
                _rasConnectionMonitorResetEvent?.Set();
                _rasConnectionMonitorEventHandle = IntPtr.Zero;
                _rasConnectionMonitorResetEvent = null;
                // Any status other than Disconnected triggers Disconnect, including New and
                // Failed, where the zero-handle check makes it return early.
                if (CurrentStatus != Status.Disconnected)
                {
                    Logger.Log(AlertLevels.Warn,
                        $"RasVPNConnector::Dispose Disposing while state is {CurrentStatus}");
                    Disconnect();
                }
                // IsDisposed becomes true only after this method returns, so the Disconnect above
                // still sends its status notifications before subscribers are cleared.
                ConnectionError = null;
                DesyncDetected = null;
                GetOptimizedMtuCompletedEvent = null;
                GetOptimizedMtuErrorEvent = null;
                FirstPacketSent = null;
                FirstReplyRecieved = null;
                HandshakeSucceeded = null;
                TunnelSetupStarted = null;
                StateChanging = null;
                ExceptionThrown = null;

                Logger.Log(AlertLevels.Debug,
                    string.Format("Instanse ({0}) disposed.", GetHashCode()));
            }
        }

        ~RasVPNConnector()
        {
            // Finalization runs the full dispose path, including any Disconnect, on the finalizer
            // thread.
            Dispose();
        }

        public override void Dispose()
        {
            // IsDisposed makes repeated calls no-ops, including a call from the finalizer after an
            // explicit Dispose.
            if (!IsDisposed)
            {
                Dispose(true);
                IsDisposed = true;
            }
        }
    }
}
