/*
 * Manages one OpenVPN tunnel for a chosen protocol, and also runs an MTU-optimisation test.
 * Connect loads the interface manager, builds a new OpenVpnManager, picks the server port,
 * prepares the TAP adapter and starts the process. It then has the manager connect and starts
 * connectivity monitoring. The manager's events come back through handlers that map OpenVPN states
 * to ConnectionState values, raise this connector's events and, on errors, disconnect and may
 * delete the TAP adapter. The _runningMtuTest flag decides which handler set is attached to the
 * manager, and the same flag must still hold when the manager is torn down. A static lock keeps
 * TAP and DNS work from overlapping across all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Catel.Threading;
using WelleRo.TeltaLix.Enums;
using WelleRo.Networking;
using WelleRo.Threading;
using WelleRo.Utilities;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;

namespace CybeDex
{
    /// <summary>
    /// Async manager calls are made from synchronous methods by blocking on Wait or Result inside a
    /// ScopedSynchronizationContext. Failures come back as nonzero int codes, not exceptions,
    /// except cancellation, which is rethrown.
    /// </summary>
    public class OpenVPNConnector : ConnectorBase
    {
        /// <summary>
        /// Read by CreateOpenVpnManager and UnsubManager to choose the handler set, and by
        /// CreateOpenVPN to start an MTU test instead of a normal tunnel. If it changes while a
        /// manager exists, the removal code looks at the other set and the attached handlers stay
        /// on the manager.
        /// </summary>
        private bool _runningMtuTest;
        /// <summary>
        /// Created only while null, by InitializeConfigurations, and kept for the connector's
        /// lifetime. It stays null until the first Connect, MTU test or CreateOpenVPN call.
        /// </summary>
        protected IOpenVPNInterfaceManager _openVpnInterfaceManager;
        /// <summary>
        /// Static, so one lock covers every connector instance. Installing, enabling, disabling and
        /// deleting the TAP adapter, and setting or clearing its DNS servers, happen one caller at
        /// a time.
        /// </summary>
        protected static AsyncLock TapLock { get; } = new AsyncLock();
        /// <summary>
        /// Replaced by CreateOpenVpnManager and set to null by TearDownManager. Methods that may
        /// race with teardown copy it to a local first.
        /// </summary>
        protected OpenVpnManager _openVpnManager;
        /// <summary>
        /// Filled by InitializeConfigurations. KillOpenVpn reads the configuration directly while
        /// it is still null.
        /// </summary>
        protected string _openVpnProcessname;
        /// <summary>
        /// Held only around Disconnect's null check on the manager.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Get-only, so it is created with the instance and never replaced. Once Disconnect cancels
        /// it, it stays cancelled for this instance, and OnConnectionState drops Connected and
        /// Connecting reports from then on.
        /// </summary>
        protected CancellationTokenSource CancelConnectTokenSource { get; } = new CancellationTokenSource();

        #region Constructors & Destructor
        
        /// <summary>
        /// Leaves Protocol at its default, so callers of this constructor must set it before
        /// Connect, because the protocol switch sends any other value to UnknownProtocol.
        /// </summary>
        protected OpenVPNConnector()
        {
        }

        /// <summary>
        /// Both DNS overrides start null, so OnConnectionState skips DNS setup on Connected until a
        /// caller assigns DnsIpAddress.
        /// </summary>
        public OpenVPNConnector(Protocol protocol) : this()
        {
            Protocol = protocol;
            DnsIpAddress = null;
            DnsIpAddressAlt = null;
        }

        #endregion

        #region Events

        /// <summary>
        /// The OnXxx methods below raise these events. Dispose(bool) sets every one back to null so
        /// the connector no longer holds its subscribers.
        /// </summary>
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

        #endregion

        #region Interface Methods

        /// <summary>
        /// Returns 0 on success, or the nonzero code of the first step that failed. Both failure
        /// paths go through OnConnectionError, which calls Disconnect(false).
        /// </summary>
        public override int Connect(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            // The fallback to CancellationToken.None only matters if the token source is null,
            // which the get-only initialiser prevents in this class.
            var cancelToken = CancelConnectTokenSource?.Token ?? CancellationToken.None;
            var time = DateTime.Now;

            int status;

            // Every async call below is waited on synchronously while this scope is active.
            using (new ScopedSynchronizationContext())
            {
                try {
                    CurrentStatus = Status.Connecting;
                    Server = server;

                    var connectingState = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Undefined);

                    // Virtual hook for subclasses. It does nothing here.
                    ResetConnectAttempt();

                    // If a previous Disconnect already cancelled the token, OnConnectionState
                    // drops this Connecting report and raises no StateChanging.
                    OnConnectionState(connectingState).Wait();
                    // Must finish before CreateOpenVPN, because TAP preparation and the state
                    // handlers use _openVpnInterfaceManager.
                    InitializeConfigurations(cancelToken).Wait();
                    // Tears down any earlier manager first. _runningMtuTest is normally false
                    // here, so the connection handler set is attached.
                    CreateOpenVpnManager();

                    // When the server defines ports for this protocol, the object returned by Copy
                    // gets those ports and is assigned back to connectionConfig, so the port
                    // selection below reads the server-specific ports.
                    var portRange = Server.GetPortsFor(Protocol);
                    if (portRange != null)
                    {
                        var configurationCopy = SerializableObjectCopier.Copy(connectionConfig.PortsAndTransportProtocolConfig);
                        OpenVpnPortsAndTransportProtocolConfigCollection.SetPortsForConfig(portRange,configurationCopy);
                        connectionConfig.PortsAndTransportProtocolConfig = configurationCopy;
                    }

                    var portsProtocolConfig = connectionConfig.PortsAndTransportProtocolConfig;
                    
                    //if chameleon, then choose random port
                    if(portsProtocolConfig.AutomaticPortSelection || Protocol.IsChameleon())
                        portsProtocolConfig.RandomizeAutomaticPort();

                    Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector starting {Protocol} connection with automatic port {(portsProtocolConfig.AutomaticPortSelection ? "en" : "dis")}abled");

                    // Read after any randomisation, so it holds the port that was actually chosen.
                    var serverPort = portsProtocolConfig.SelectedPort;
                    var transportProtocol = portsProtocolConfig.TransportProtocol;

                    // The chosen port is stored on the connector and SaveChanges is called before
                    // the tunnel is created.
                    Port = serverPort;
                    portsProtocolConfig.SaveChanges();

                    Logger.Log(Log.AlertLevels.Info, $"OpenVPN connector connecting with  port {serverPort} over {transportProtocol}");

                    // Only these four protocols are supported. Any other value resets Protocol to
                    // Unset and yields UnknownProtocol, which goes through the same error path as
                    // a failed creation.
                    switch (Protocol)
                    {
                        case Protocol.OpenVPN256:
                        case Protocol.Chameleon:
                        case Protocol.Chameleon2:
                        case Protocol.Chameleon3:
                            status = (int) CreateOpenVPN(server, serverPort, transportProtocol, cancelToken).Result;
                            break;
                        default:
                            Protocol = Protocol.Unset;
                            status = (int)ErrorCode.UnknownProtocol;
                            break;
                    }

                    // A nonzero status raises ConnectionError, disconnects through
                    // OnConnectionError, and is then returned to the caller unchanged.
                    if (status != 0)
                    {
                        Logger.Log(Log.AlertLevels.Error, $"OpenVPN connector failed to connect due to VPN-entry-creation failure (code {status})");

                        OnConnectionError(status, ConnectionStatus.Connecting).Wait();
                        return (status);
                    }

                    //once OpenVPN entry created, connect
                    status = (int) _openVpnManager.Connect(credential, cancelToken).Result;
                    // The manager's own Connect runs only after the entry above was created with
                    // status 0.
                    if (status != 0)
                    {
                        Logger.Log(Log.AlertLevels.Error, $"OpenVPN connector failed to connect because the OpenVPN manager failed to connect (code {status})");
                        
                        // The returned Task is not waited on, so this method can return before the
                        // error handling and disconnect have finished.
                        OnConnectionError(status, ConnectionStatus.Connecting);
                        return (status);
                    }
                    //start connectivity monitor
                    var connectivityMonitor = this.Resolve<IConnectivityMonitor>();
                    // Monitoring starts only after a fully successful connect. Disconnect removes
                    // the handler and stops the monitor.
                    connectivityMonitor.Start();
                    connectivityMonitor.LostConnectivity += ConnectivityMonitor_LostConnectivity;

                    Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector completed {Protocol} connection");

                    return (status);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation from any awaited step is recorded as a user-initiated
                    // disconnect, then passed on to the caller.
                    Disconnect(true);
                    throw;
                }
            }
        }

        /// <summary>
        /// The flag is set before CreateOpenVpnManager so that the MTU handler set is attached. The
        /// test's outcome arrives later through OnMtuTestCompleted or OnMtuTestErrored. The
        /// synchronous path only reports a failure to start.
        /// </summary>
        public override void RunOptimizeMtuTest(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential)
        {
            _runningMtuTest = true;
            Server = server;                    
            var portsProtocolConfig = connectionConfig.PortsAndTransportProtocolConfig;

            Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector running {Protocol} MTU-optimization test with automatic port {(portsProtocolConfig.AutomaticPortSelection ? "en" : "dis")}abled");

            ResetConnectAttempt();

            // Only the automatic-selection flag triggers randomisation here. Chameleon protocols
            // are not forced to a random port, and server port ranges are not applied.
            if (portsProtocolConfig.AutomaticPortSelection)
                portsProtocolConfig.RandomizeAutomaticPort();

            Logger.Log(Log.AlertLevels.Info, $"OpenVPN connector trying port {portsProtocolConfig.SelectedPort} over {portsProtocolConfig.TransportProtocol}");
                    
            CreateOpenVpnManager();

            int status;

            switch (Protocol)
            {
                case Protocol.OpenVPN256:
                case Protocol.Chameleon:
                case Protocol.Chameleon2:
                case Protocol.Chameleon3:
                    using (new ScopedSynchronizationContext())
                    {
                        var cancelToken = CancelConnectTokenSource?.Token ?? CancellationToken.None;
                        // CreateOpenVPN chooses the MTU path from the _runningMtuTest field, which
                        // was set at the top of this method.
                        status = (int) CreateOpenVPN(server, portsProtocolConfig.SelectedPort, portsProtocolConfig.TransportProtocol, cancelToken, true, credential).Result;
                    }
                    break;
                default:
                    status = (int)ErrorCode.UnknownProtocol;
                    break;
            }

            // Any nonzero start code clears the flag, tears down the manager and raises
            // GetOptimizedMtuErrorEvent on the thread pool. Protocol is left unchanged.
            if (status != 0)
            {
                Logger.Log(Log.AlertLevels.Error, $"OpenVPN connector failed to run MTU-optimization due to VPN-entry-creation failure (code {status})");

                OnMtuTestErrored();

                return;
            }

            Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector completed {Protocol} MTU-optimization test");
        }

        /// <summary>
        /// The teardown runs while the flag is still true, so UnsubManager removes the MTU handler
        /// set that CreateOpenVpnManager attached. Clearing the flag first would make it look for
        /// the connection set instead.
        /// </summary>
        public override void CancelOptimizeMtuTest()
        {
            TearDownManager();
            _runningMtuTest = false;
        }

        /// <summary>
        /// Returns 0 when there is no manager, after reporting Disconnected. Otherwise it returns
        /// the manager's disconnect code. CurrentStatus becomes Disconnecting in both cases.
        /// </summary>
        public override int Disconnect(bool userInitiated)
        {          
            CurrentStatus = Status.Disconnecting;

            // A local copy, so a concurrent TearDownManager that nulls the field cannot change the
            // manager between the null check and the Disconnect call below.
            OpenVpnManager openVpnManager = _openVpnManager;
            lock (_lockObject)
            {
                if (openVpnManager == null)
                {
                    Logger.Log(Log.AlertLevels.Warn, "OpenVPN skipping disconnect because it has no OpenVPN manager");

                    // Subscribers still hear that the connector is Disconnected when there was
                    // nothing to stop, unless it was already disposed.
                    if (!IsDisposed)
                        OnStateChanging(new ConnectionState( ConnectionStatus.Disconnected, ConnectionSubStatus.Undefined));
                    
                    return (0);
                }
            }

            // The error path calls this with false after it has set its own termination reason, so
            // that reason is not overwritten.
            if (userInitiated)
                SetTerminationReason(ConnectionTerminationAnalyticsReasons.UserInitiated);

            // Cancelling before the manager stops makes pending connect work fail at its next
            // cancellation check, and makes OnConnectionState drop late Connecting or Connected
            // reports.
            CancelConnectTokenSource.Cancel();

            Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector disconnecting {Protocol} connection");

            ErrorCode disconnectResult;
            using (new ScopedSynchronizationContext())
            {
                disconnectResult = openVpnManager.Disconnect().Result;
            }

            Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector terminating connectivity monitoring for {Protocol} connection");

            // The handler is removed before the monitor stops, so a lost-connectivity report
            // during shutdown cannot start another error and disconnect cycle.
            var connectivityMonitor = this.Resolve<IConnectivityMonitor>();
            connectivityMonitor.LostConnectivity -= ConnectivityMonitor_LostConnectivity;
            connectivityMonitor.Stop();

            Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector completed {Protocol} disconnect");

            return ((int)disconnectResult);
        }

        /// <summary>
        /// Builds a new manager and asks it to attach to an OpenVPN connection that is already
        /// running. On success it reports Connected and returns true. On failure it disposes this
        /// connector and returns false.
        /// </summary>
        public override bool RestoreIfConnectionExists(IVpnServer server)
        {
            Logger.Log(Log.AlertLevels.DEV, $"OpenVPN connector attempting to restore {Protocol}");

            CreateOpenVpnManager();

            DateTime connectedSince;
            using (new ScopedSynchronizationContext ())
            {
                var cancelToken = CancelConnectTokenSource?.Token ?? CancellationToken.None;
                connectedSince = _openVpnManager.RestoreOpenVpn(cancelToken).Result;
            }

            // default(DateTime) is how a missing connection is signalled. Any other value counts
            // as a connection start time.
            if (connectedSince != default(DateTime))
            {
                using (new ScopedSynchronizationContext ())
                {
                    OnConnectionState(new ConnectionState( ConnectionStatus.Connected, ConnectionSubStatus.Undefined)).Wait();
                }
                return (true);
            }

            // Dispose tears down the manager and clears every event, so this instance should not
            // be used again after it returns false.
            Dispose();
            return (false);
        }

        public override bool CheckForActiveConnection()
        {
            Logger.Log(Log.AlertLevels.Info, "OpenVPN connector checking for active connection");

            // False when no manager exists, for example before any Connect or after teardown.
            return (_openVpnManager?.IsOpenVpnProcessActive() ?? false);
        }

        public override void KillOpenVpn()
        {
            // Every process by the configured openvpn name is killed, not only this connector's.
            var processName = _openVpnProcessname ?? this.Resolve<IVpnAppConfigEntries>().OpenVpnProcessName;
            // Each Process object is disposed after its kill attempt, whether or not the kill
            // succeeded.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    Logger.Log(Log.AlertLevels.Warn, $"OpenVPN connector killing {processName} process {process.Id}");

                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // It has exited already.
                    }
                }
            }
        }

        #endregion

        #region General Methods

        /// <summary>
        /// The event is raised on a thread-pool task, so subscribers run after this method returns
        /// and never on the manager's event thread.
        /// </summary>
        protected void OnMtuTestCompleted(int optimizedMtu)
        {
            _runningMtuTest = false;
            TearDownManager();
            Task.Run(() => GetOptimizedMtuCompletedEvent?.Invoke(this, new GetOptimizedMtuCompletedEventArgs
            {
                OptimizedMtu = optimizedMtu,
            }));
        }

        /// <summary>
        /// Same order as OnMtuTestCompleted: clear the flag, tear down the manager, then raise the
        /// event on a thread-pool task.
        /// </summary>
        protected void OnMtuTestErrored()
        {
            _runningMtuTest = false;
            TearDownManager();
            Task.Run(() => GetOptimizedMtuErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs()));
        }

        /// <summary>
        /// Sets CurrentStatus from the reported status, then does extra work for two of them. On
        /// Connected it sets DNS overrides on every TAP interface. On Disconnected it disables the
        /// TAP adapter. Last, it raises StateChanging unless the connector is disposed.
        /// </summary>
        protected async Task OnConnectionState(ConnectionState state)
        {
            var status = state.Status;
            //ignore connected/connecting states if already cancelled
            if(CancelConnectTokenSource.IsCancellationRequested)
            {
                if (status == ConnectionStatus.Connected ||
                    status == ConnectionStatus.Connecting)
                {
                    Logger.Log(Log.AlertLevels.Warn, $"OpenVPN connector ignoring connection state {state} due to cancellation");

                    return;
                }
            }

            Logger.Log(Log.AlertLevels.Info, $"OpenVPN connector changing connectiong state to {state}");

            //update connector status
            if (status == ConnectionStatus.Connecting)
            {
                CurrentStatus = Status.Connecting;
            }
            else if (status == ConnectionStatus.Connected)
            {
                CurrentStatus = Status.Connected;
                // A snapshot, so a concurrent change to the property cannot make the null check
                // and the list disagree.
                var dnsAddr = DnsIpAddress;

                //set dns
                if (dnsAddr != null)
                {
                    using (await TapLock.LockAsync().ConfigureAwait(false))
                    {
                        // The primary server goes first and the alternate second, in the order
                        // they are passed to SetStaticDnsServersForInterface.
                        var dnsAddresses = new List<IPAddress> {dnsAddr, DnsIpAddressAlt};
                        //ensure DNS servers get set on the tap adapter
                        var setDnsTasks = _openVpnInterfaceManager
                            .GetAllTapNetworkInterfaces()?
                            .Select(i => WelleRo.Networking.Dns.SetStaticDnsServersForInterface(i, dnsAddresses, CancelConnectTokenSource.Token))
                            .ToList ();
                        // If GetAllTapNetworkInterfaces returns null, setDnsTasks is null and null
                        // > 0 evaluates to false. If it returns an empty list, Count is 0. Either
                        // way, nothing is awaited.
                        if (setDnsTasks?.Count > 0)
                            await Task.WhenAll(setDnsTasks).ConfigureAwait(false);
                    }
                }
            }
            else if (status == ConnectionStatus.Disconnecting)
            {
                CurrentStatus = Status.Disconnecting;
            }
            else if (status == ConnectionStatus.Disconnected)
            {
                CurrentStatus = Status.Disconnected;

                // Taken so that disabling cannot overlap PrepareTapAdapterForConnection enabling
                // the adapter for another instance.
                using (await TapLock.LockAsync().ConfigureAwait(false))
                {
                    if (_openVpnInterfaceManager != null )
                    {
                        //if OpenVPN is only resetting a connection due to session timeout / reconnect command
                        //I do not want to disable the tap, etc. because there would be too much tap disabling/enabling
                        //so for now I am only doing this on complete "disconnect"
                        await _openVpnInterfaceManager.DisableTapInterfaceIfEnabled(CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        Logger.Log(Log.AlertLevels.Error, "Cannot disable tap interface with null OpenVPN interface manager");
                    }
                }
            }
            // Dispose also clears StateChanging, so this check only keeps a disposed connector
            // from raising the event.
            if (!IsDisposed)
                OnStateChanging(state);
        }

        /// <summary>
        /// Wraps a raw code with the OpenVPN message resolver. previousStatus defaults to
        /// Connecting for the connect-time failures.
        /// </summary>
        protected Task OnConnectionError(int errorCode, ConnectionStatus previousStatus = ConnectionStatus.Connecting)
        {
            return OnConnectionError(new ConnectionErrorEventArgs(errorCode, new OpenVpnErrorMessageResolver(), previousStatus));
        }

        /// <summary>
        /// Success and AlreadyConnected pass silently. Any other type is logged, sets the
        /// termination reason, raises ConnectionError and disconnects. Three TAP-related codes also
        /// record an alert and delete the TAP adapter, so it is reinstalled on the next connect.
        /// </summary>
        protected async Task OnConnectionError(ConnectionErrorEventArgs e)
        {
            // Null args or a missing ConnectionError are ignored, with no disconnect.
            if (e?.ConnectionError == null)
                return;

            var errorCode = e.ConnectionError.Code;
            switch (e.ConnectionError.ErrorType)
            {
                case ConnectionErrorType.Success:
                case ConnectionErrorType.AlreadyConnected:
                    break;
                default:
                    Logger.Log(Log.AlertLevels.Error, $"OpenVPN connector encountered an error: {e.ConnectionError.Message} (code: {e.ConnectionError.Code})");

                    // Cast only for the debug text. A code with no enum name prints its number
                    // both as the name and inside the parentheses.
                    var connectError = (OpenVpnErrorCode) e.ConnectionError.Code;
                    SetTerminationReason(FigureOutTerminationReason(e.ConnectionError), $"{connectError} ( {errorCode} )");

                    // Subscribers hear of the error before Disconnect(false) runs and before any
                    // TAP deletion.
                    this.ConnectionError?.Invoke(this, e);
                    Disconnect(false);

                    //make sure the VPN TAP gets reset/reinstalled when OpenVPN reports it has issues with the TAP when attempting to connect
                    if (errorCode ==(int)OpenVpnErrorCode.TunTapAlreadyInUse ||
                        errorCode ==(int)OpenVpnErrorCode.TunTapNotWorking ||
                        errorCode ==(int)OpenVpnErrorCode.TunTapProcessingDns)
                    {
                        //send TAP analytics first, since we won't get a chance afterwards
                        this.Resolve<IVelneLorAnalytics>().RecordAlert("Reinstall needed due to TAP failure.", "");
                        
                        //delete TAP so it will get reinstalled on next connection attempt
                        using (await TapLock.LockAsync().ConfigureAwait(false))
                        {
                            Logger.Log(Log.AlertLevels.Warn, $"OpenVPN connector deleting tap adapter upon tap-related connection failure (code {errorCode})");

                            await _openVpnInterfaceManager.DeleteTap().ConfigureAwait(false);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Only InvalidOperationException from a subscriber is logged and swallowed. Any other
        /// exception reaches the caller.
        /// </summary>
        protected void OnStateChanging(ConnectionState newState)
        {
            try
            {
                StateChanging?.Invoke(this, new ConnectorStateChangingEventArgs(newState));
            }
            catch (InvalidOperationException)
            {
                Logger.Log(Log.AlertLevels.Info, $"OpenVPN connector failed to change to connection state {newState}");
            }
        }

        /// <summary>
        /// This and the four forwarders below relay the manager's events to this connector's public
        /// events. CreateOpenVpnManager attaches them only for a normal connection.
        /// </summary>
        protected void OnFirstPacketSent()
        {
            FirstPacketSent?.Invoke();
        }

        protected void OnFirstReplyRecieved()
        {
            FirstReplyRecieved?.Invoke();
        }

        protected void OnHandshakeSucceeded()
        {
            HandshakeSucceeded?.Invoke();
        }

        protected void OnTunnelSetupStarted()
        {
            TunnelSetupStarted?.Invoke();
        }

        protected void OnExceptionThrown(Exception exception)
        {
            ExceptionThrown?.Invoke(exception);
        }

        /// <summary>
        /// Under TapLock, it installs the adapter if it is missing, enables it if it is disabled,
        /// and clears static DNS on every TAP interface. That clearing keeps a previous
        /// connection's overrides from lingering until OnConnectionState sets new ones on
        /// Connected. Cancellation is checked before and while waiting for the lock.
        /// </summary>
        protected async Task PrepareTapAdapterForConnection(CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            using (await TapLock.LockAsync(cancelToken).ConfigureAwait(false))
            {
                Logger.Log(Log.AlertLevels.Info, "OpenVPN connector making sure tap adapter is installed");

                await _openVpnInterfaceManager.InstallTapIfNotPresent(cancelToken, false).ConfigureAwait(false);

                Logger.Log(Log.AlertLevels.Info, "OpenVPN connector making sure tap adapter is enabled");

                await _openVpnInterfaceManager.EnableTapInterfaceIfDisabled(cancelToken).ConfigureAwait(false);

                Logger.Log(Log.AlertLevels.Info, "OpenVPN connector clearing the static dns servers from any previous OpenVPN connection");

                // A null interface list leaves clearDnsTasks null, so the Count check below skips
                // the wait.
                var clearDnsTasks = _openVpnInterfaceManager
                    .GetAllTapNetworkInterfaces()?
                    .Select(i => WelleRo.Networking.Dns.ClearStaticDnsServersForInterface(i, cancelToken))
                    .ToList();

                if (clearDnsTasks?.Count > 0)
                    await Task.WhenAll(clearDnsTasks).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only the error type decides the reason. The numeric code goes into the debug message at
        /// the call site instead.
        /// </summary>
        private ConnectionTerminationAnalyticsReasons FigureOutTerminationReason(ConnectionError connectionError)
        {
            return TerminationReasonFromErrorType(connectionError.ErrorType);
        }
        protected virtual void ResetConnectAttempt()
        {
        }
        
        #region Core Functionality

        private void CreateOpenVpnManager()
        {
            //tear down first to make sure we don't have a leftover from a prior login
            TearDownManager();
            
            //set up _openVpnManager
            _openVpnManager = new OpenVpnManager();

            // In MTU mode, OpenVpnErrorEvent and OpenVpnMtuOptimizeErrorEvent both lead to
            // OnMtuTestErrored. UnsubManager removes the same set by reading the same flag.
            if (_runningMtuTest)
            {
                _openVpnManager.OpenVpnErrorEvent += OpenVpnManager_TestMtuOpenVpnErrorEvent;
                _openVpnManager.OpenVpnMtuOptimizeCompletedEvent += OpenVpnManager_TestMtuOpenVpnCompletedEvent;
                _openVpnManager.OpenVpnMtuOptimizeErrorEvent += OpenVpnManager_TestMtuOpenVpnErrorEvent;
            }
            else
            {
                _openVpnManager.ExceptionThrown += OnExceptionThrown;
                _openVpnManager.FirstPacketSent += OnFirstPacketSent;
                _openVpnManager.FirstReplyRecieved += OnFirstReplyRecieved;
                _openVpnManager.HandshakeSucceeded += OnHandshakeSucceeded;
                _openVpnManager.OpenVpnConnectionStateEvent += OpenVpnManager_OpenVpnConnectionStateEvent;
                _openVpnManager.OpenVpnErrorEvent += OpenVpnManager_OpenVpnErrorEvent;
                _openVpnManager.TunnelSetupStarted += OnTunnelSetupStarted;
            }
        }

        /// <summary>
        /// The Task returned by ProcessConnectionStateUpdate is not awaited, so this handler
        /// returns before any DNS or TAP work finishes.
        /// </summary>
        private void OpenVpnManager_OpenVpnConnectionStateEvent(object sender, OpenVpnConnectionStateEventArgs args)
        {
            ProcessConnectionStateUpdate(args);
        }
        /// <summary>
        /// Lost connectivity is treated as a connection error with previous status Connected. It
        /// goes through OnConnectionError and ends in Disconnect(false).
        /// </summary>
        private void ConnectivityMonitor_LostConnectivity(object sender, EventArgs e)
        {
            Logger.Log(Log.AlertLevels.Fatal, "OpenVPN connector terminating reconnection after report of lost connectivity");

            OnConnectionError(new ConnectionErrorEventArgs((int)GeneralVpnErrorCode.ConnectivityLostWhileConnected, new GeneralVpnErrorMessageResolver(), ConnectionStatus.Connected));
        }
        /// <summary>
        /// Passes the manager's code and previous status to the int overload, which adds the
        /// OpenVPN message resolver.
        /// </summary>
        private void OpenVpnManager_OpenVpnErrorEvent(object sender, OpenVpnManagerErrorEventArgs args)
        {
            OnConnectionError((int)args.ErrorCode, args.PreviousStatus);
        }
        /// <summary>
        /// The completed MTU value from the manager goes to OnMtuTestCompleted, which tears down
        /// the manager and raises the public event.
        /// </summary>
        private void OpenVpnManager_TestMtuOpenVpnCompletedEvent(object sender, GetOptimizedMtuCompletedEventArgs args)
        {
            OnMtuTestCompleted(args.OptimizedMtu);
        }
        private void OpenVpnManager_TestMtuOpenVpnErrorEvent(object sender, EventArgs args)
        {
            OnMtuTestErrored();
        }
        /// <summary>
        /// Checks the server, loads configuration, prepares the TAP adapter, then starts either the
        /// MTU test or the tunnel. It returns the manager's code, or ProcessCreationFailure when no
        /// manager exists. Invalid server data throws instead of returning a code.
        /// </summary>
        protected virtual async Task<OpenVpnErrorCode> CreateOpenVPN(IVpnServer server, int serverPort, Transport transportProtocol, CancellationToken cancelToken, bool runMtuTest = false, NetworkCredential credential = null)
        {
            //check for cancellation
            cancelToken.ThrowIfCancellationRequested();

            //cache manager[does not change between threads] protocol[gets changed on disconnect] 
            var dnsAddress = DnsIpAddress;
            var dnsAddressAlt = DnsIpAddressAlt;
            var openVpnManager = _openVpnManager;
            var protocol = Protocol;

            try
            {
                //check parameters
                if (server == null)
                {
                    Logger.Log(Log.AlertLevels.Error, "OpenVPN connecter can't initialize OpenVPN without a server");

                    throw new ArgumentNullException(nameof(server));
                }

                // Both values are looked up for the snapshotted protocol, and both must be
                // non-null.
                var serverFqdn = server.GetFqdnFor(protocol);
                var serverIp = server.GetIpFor(protocol);
                if (serverFqdn == null || serverIp == null)
                {
                    Logger.Log(Log.AlertLevels.Error, "OpenVPN connecter can't initialize OpenVPN without a server that has both a FQDN and an IP address");

                    throw new ArgumentException("Server must have both a FQDN and an IP address", nameof(server));
                }
                
                // Only this suffix is rewritten, for example "a.nodes.example" becomes
                // "a.edge.example". A name without that suffix is used as-is.
                var serverHost = serverFqdn.Replace(".nodes.example", ".edge.example");

                //make sure everything is initialized before we start the connect attempt
                await InitializeConfigurations(cancelToken).ConfigureAwait(false);
                await PrepareTapAdapterForConnection(cancelToken).ConfigureAwait(false);

                //start openvpn
                if (openVpnManager == null)
                {
                    // The null manager is found only after TAP preparation, and it is returned as
                    // a code rather than thrown.
                    Logger.Log(Log.AlertLevels.Error, "OpenVPN connector cannot initialize OpenVPN with a null manager");

                    return OpenVpnErrorCode.ProcessCreationFailure;
                }

                Logger.Log(Log.AlertLevels.Info, $"Creating {protocol} connection to {serverIp}:{serverPort} ({serverHost}) over {transportProtocol} with DNS overrides {dnsAddress} and {dnsAddressAlt}");

                // The last cancellation check before the process starts. A cancelled Disconnect up
                // to this point stops the connect here.
                cancelToken.ThrowIfCancellationRequested();

                if (_runningMtuTest)
                {
                    // This path reads the live fields instead of the snapshots and uses
                    // CancellationToken.None, so cancelling the token does not stop the test.
                    // CancelOptimizeMtuTest tears down the manager instead.
                    return await _openVpnManager.StartMtuTest(serverHost, serverIp, serverPort, transportProtocol, serverIp, Protocol, CancellationToken.None, DnsIpAddress, DnsIpAddressAlt, credential).ConfigureAwait(false);
                }

                // StartOpenVpn returns its code synchronously. The server IP is passed in two
                // argument positions.
                return openVpnManager.StartOpenVpn(serverHost, serverIp, serverPort, transportProtocol, serverIp, protocol, dnsAddress, dnsAddressAlt);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation inside this method disconnects as user-initiated before the
                // exception is rethrown to the caller.
                Disconnect(true);
                throw;
            }
        }

        /// <summary>
        /// Creates the interface manager and caches the process name, only while the manager is
        /// still null. Later calls just resolve the configuration and return.
        /// </summary>
        protected async Task InitializeConfigurations(CancellationToken cancelToken)
        {
            var config = this.Resolve<IVpnAppConfigEntries>();
            //fetching driver name, description prefix and hardware id from config, not OpenVPN Configuration object
            //because OpenVPN configuration is no longer stored in memory properties
            //but I am keeping object reference in _openVpnInterfaceManager to avoid fetching driver name over and over 
            //and adding synchronization for its initialization to prevent inconsistent cache fetching or multiple fetching
            //FWIW the first time this gets called it's when the connection is initializing, so no practical issues
            if (_openVpnInterfaceManager == null)
            {
                using (await TapLock.LockAsync(cancelToken).ConfigureAwait(false))
                {
                    _openVpnProcessname = config.OpenVpnProcessName;
                    _openVpnInterfaceManager = this.Resolve<IOpenVPNInterfaceManagerFactory>().Create ( config.TapDescriptionPrefix, config.TapHardwareId, config.TapInfPath);
                }
            }
        }

        /// <summary>
        /// A termination report sets its reason before the state is mapped, so the reason is
        /// already stored when StateChanging reaches subscribers.
        /// </summary>
        protected async Task ProcessConnectionStateUpdate(OpenVpnConnectionStateEventArgs args)
        {
            if ( args is OpenVPNConnectionTerminatedEventArgs termination)
                SetTerminationReason(termination.Reason, termination.DebugMessage, termination.OverwriteReason ,termination.OverwriteDebugMessage);

            ConnectionState? state = null;
            // Wait, GetConfig, AssignIP and AddRoutes all map to Connecting/Configuring.
            // Reconnecting maps back to Connecting/Connecting, and Exiting maps to Disconnecting.
            switch (args.State)
            {
                case OpenVpnConnectionState.Connecting:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Connecting);
                    break;
                case OpenVpnConnectionState.Wait:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Configuring);
                    break;
                case OpenVpnConnectionState.Auth:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Authenticating);
                    break;
                case OpenVpnConnectionState.GetConfig:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Configuring);
                    break;
                case OpenVpnConnectionState.AssignIP:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Configuring);
                    break;
                case OpenVpnConnectionState.AddRoutes:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Configuring);
                    break;
                case OpenVpnConnectionState.Connected:
                    state = new ConnectionState(ConnectionStatus.Connected, ConnectionSubStatus.Connected);
                    break;
                case OpenVpnConnectionState.Reconnecting:
                    state = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Connecting);
                    break;
                case OpenVpnConnectionState.Exiting:
                    state = new ConnectionState(ConnectionStatus.Disconnecting , ConnectionSubStatus.Disconnecting);
                    break;
                case OpenVpnConnectionState.Disconnecting:
                    state = new ConnectionState(ConnectionStatus.Disconnecting , ConnectionSubStatus.Disconnecting);
                    break;
                case OpenVpnConnectionState.Disconnected:
                    state = new ConnectionState(ConnectionStatus.Disconnected , ConnectionSubStatus.Disconnected);
                    break;
            }

            // States not listed above leave state null, so nothing is reported for them.
            if (state != null)
                await  OnConnectionState(state.Value).ConfigureAwait(false);

        }

        /// <summary>
        /// Removes whichever handler set _runningMtuTest selects, so it must run before the flag
        /// changes. It does nothing when there is no manager.
        /// </summary>
        protected virtual void UnsubManager()
        {
            var m = _openVpnManager;
            if (m == null)
                return;

            if (_runningMtuTest)
            {
                m.OpenVpnErrorEvent -= OpenVpnManager_TestMtuOpenVpnErrorEvent;
                m.OpenVpnMtuOptimizeCompletedEvent -= OpenVpnManager_TestMtuOpenVpnCompletedEvent;
                m.OpenVpnMtuOptimizeErrorEvent -= OpenVpnManager_TestMtuOpenVpnErrorEvent;
            }
            else
            {
                m.OpenVpnErrorEvent -= OpenVpnManager_OpenVpnErrorEvent;
                m.OpenVpnConnectionStateEvent -= OpenVpnManager_OpenVpnConnectionStateEvent;
                m.FirstPacketSent -= OnFirstPacketSent;
                m.FirstReplyRecieved -= OnFirstReplyRecieved;
                m.HandshakeSucceeded -= OnHandshakeSucceeded;
                m.TunnelSetupStarted -= OnTunnelSetupStarted;
                m.ExceptionThrown -= OnExceptionThrown;
            }
        }
        /// <summary>
        /// A null manager is allowed, because using skips Dispose on null. Otherwise the manager is
        /// disposed at the end of the block, after its handlers are removed and the field is
        /// cleared.
        /// </summary>
        protected virtual void TearDownManager()
        {
            using (_openVpnManager)
            {
                UnsubManager();
                _openVpnManager = null;
            }
        }

        #endregion

        #endregion

        #region "IDispose"
        /// <summary>
        /// Only the true path does work: it suppresses finalisation, tears down the manager and
        /// drops every subscriber. The false path does nothing.
        /// </summary>
        protected virtual void Dispose(bool doDispose)
        {
            if (doDispose)
            {
                GC.SuppressFinalize(this);
                TearDownManager();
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
                Logger.Log(Log.AlertLevels.Info, "OpenVPN connector torn down ");
            }
        }

        ~OpenVPNConnector()
        {
            Dispose(true);
        }

        /// <summary>
        /// IsDisposed makes repeated calls do nothing. It is set only after Dispose(true) returns.
        /// </summary>
        public override void Dispose()
        {
            if (!IsDisposed)
            {
                Dispose(true);
                IsDisposed = true;
            }
        }
        #endregion
    }
}
