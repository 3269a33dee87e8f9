/*
 * Runs the life cycle of one VPN connection at a time: connect, disconnect, restoring an existing
 * connection, automatic troubleshooting across protocols, and MTU-optimization test runs, while
 * keeping its own ConnectionState in step with the IConnection it holds. Each public operation
 * takes _stateSyncLock to check the current status and claim a new one, then does the slow work
 * outside the lock and waits on a ManualResetEvent that a connection callback sets. The
 * CurrentConnection setter moves event subscriptions from the old connection to the new one and
 * disposes the old one. OnConnectionStateUpdated mirrors the states the connection reports, and on
 * reaching Disconnected hands the connection to CleanupConnection, which can lead to
 * troubleshooting or auto-reconnect. VerifyConnectionState runs on the thread pool after connects
 * and desync reports to bring the state and the connection back into agreement.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Catel;
using WelleRo;
using WelleRo.TeltaLix.Enums;
using WelleRo.TeltaLix.WebAPIs.UpdateAPI;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics;
using WelleRo.Utilities.Diagnostics.Tests;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;
using IPC;
using IPC.Messages.Updates;
using Log;
using JaltaVan.Messaging.Messages;
using QuaveVia.Classes;
using QuaveVia.Connections;
using QuaveVia.Interfaces;
using QuaveVia.Properties;
using QuaveVia.Troubleshooting;

namespace QuaveVia
{
    /// <summary>
    /// Listeners see changes through ConnectionStateChanged, DesyncDetected and the troubleshooting
    /// and MTU events. Requests that the current status does not allow are refused with false and a
    /// DesyncDetected event rather than an exception.
    /// </summary>
    public class FenlatecConnectionManager : IFenlatecConnectionManager, IDisposable
    {
        //the current connection
        private IConnection _currentConnection;

        /// <summary>
        /// Its IsTroubleshooting flag gates Connect (all causes but AutoTroubleshoot),
        /// TryRestoreConnection, OptimizeMtuAsync and the start of a new troubleshooting session in
        /// HandleReconnecting.
        /// </summary>
        private readonly FenlatecTroubleshooter _automaticTroubleshooter = new FenlatecTroubleshooter();

        //for sync purposes
        private readonly ManualResetEvent _connectSyncResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// CleanupConnection sets this in its finally block, and no other code in this class sets
        /// it. Connect waits on it alongside the connect signal, and Disconnect waits on it alone.
        /// Both reset it before they start waiting.
        /// </summary>
        private readonly ManualResetEvent _disconnectSyncResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Read and written under _stateSyncLock, so only the first Dispose call gets past the
        /// check.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// OnMtuTestComplete, OnMtuTestError and StopOptimizeMtuTest release it, and any of them
        /// ends the wait in OptimizeMtuAsync.
        /// </summary>
        private readonly ManualResetEvent _mtuTestSyncResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Guards every check-then-set of CurrentState, so two concurrent requests cannot both
        /// claim a transition out of Disconnected. Most slow work and publishing happen outside it.
        /// The refusal paths, however, call PublishDesyncDetected while still holding it.
        /// </summary>
        private readonly object _stateSyncLock = new object();

        /// <summary>
        /// Written by OnMtuTestComplete. After the MTU wait ends, null means no usable result, and
        /// OptimizeMtuAsync then reports failure. It is cleared again in that method's finally
        /// block.
        /// </summary>
        private int? _mtuOptimizationResult;
        /// <summary>
        /// Non-null only while OptimizeMtuAsync is running a test, which lets StopOptimizeMtuTest
        /// reach the running connector to cancel it.
        /// </summary>
        private IVpnConnector _mtuTestVpnConnector;
        /// <summary>
        /// Connect sets this to true. TerminateConnection sets it to the opposite of its
        /// userInitiated flag, so a manual disconnect leaves it false. HandleReconnecting passes it
        /// to AutoReconnector.ShouldReconnect.
        /// </summary>
        private bool _shouldBeConnected;
        /// <summary>
        /// HandleReconnecting stores the protocol and result that made troubleshooting necessary,
        /// and a later Start request in TryTroubleshootingRequest reads them. It is set back to
        /// null only when no protocols are available for testing.
        /// </summary>
        private Tuple<Protocol, ConnectionAnalyticsResults> _troubleshootingTrigger;

        /// <summary>
        /// ConnectionSelfMonitor is a property that calls Resolve on every access. The
        /// subscriptions, the Start call and the later Dispose each act on whatever instance
        /// Resolve returns at that moment.
        /// </summary>
        public FenlatecConnectionManager()
        {
            AutoReconnector = new AutoReconnectManager();

            ConnectionSelfMonitor.PublicIpAddressUpdated += OnPublicIpChanged;
            ConnectionSelfMonitor.CountryCodeUpdated += OnCountryCodeChanged;

            ConnectionSelfMonitor.Start();

            AuthManager = this.Resolve<IAuthManager>();
            ConnectorFactory = this.Resolve<IVpnConnectorFactory>();
            Logger = this.Resolve<ILogger>();
            ServicePropertiesManager = this.Resolve<IServicePropertiesManager>();
            ServiceSettings = this.Resolve<QuaveVia.Properties.IServiceSettings>();

            // Disconnected is the only status from which Connect, TryRestoreConnection and
            // OptimizeMtuAsync will proceed, so a new manager can start any of them.
            CurrentState = ConnectionState.Disconnected;
        }

        #region Properties

        public AutoReconnectManager AutoReconnector { get; }

        /// <summary>
        /// Connect increments this once before creating each connection, and a failed
        /// TryRestoreConnection increments it too.
        /// </summary>
        public int ConnectionAttempts { get; private set; }

        /// <summary>
        /// ConnectionSuccesses only rises when a current connection reports a move into Connected
        /// and says it has successfully connected. For example, 5 attempts with 3 such reports
        /// gives 2 failures.
        /// </summary>
        public int ConnectionFailures => ConnectionAttempts - ConnectionSuccesses;

        /// <summary>
        /// Not cached: each read calls Resolve again.
        /// </summary>
        public IConnectionSelfMonitor ConnectionSelfMonitor => this.Resolve<IConnectionSelfMonitor>();

        public int ConnectionSuccesses { get; private set; }

        public ConnectionState CurrentState { get; private set; }

        /// <summary>
        /// Holds whatever CurrentConnection was before its most recent assignment. The setter has
        /// already disposed that connection. Assigning a new connection when CurrentConnection was
        /// null sets this to null.
        /// </summary>
        public IConnection LastConnection { get; private set; }

        public IConnection CurrentConnection
        {
            get { return _currentConnection; }
            // Assignment order matters: unhook the old connection, hook the new one, store the
            // field, and only then dispose the old one. By the time disposal runs, the field
            // already refers to the new connection.
            private set
            {
                IConnection oldConnection = CurrentConnection;
                // Assigning the same instance again is a no-op, so it is neither subscribed twice
                // nor disposed while still in use.
                if (ReferenceEquals(oldConnection, value)) return;

                LastConnection = oldConnection;

                if (oldConnection != null)
                {
                    // Once unsubscribed, late events from a replaced connection no longer reach
                    // this manager. OnConnectionStateUpdated also ignores connections other than
                    // the current one.
                    oldConnection.StateUpdated -= OnConnectionStateUpdated;
                    oldConnection.ConnectionErrored -= OnConnectionErrored;
                    oldConnection.DesyncDetected -= OnDesyncDetected;

                    Logger.Log(AlertLevels.Debug, "FenlatecConnectionManager clearing old connection");
                }

                if (value != null)
                {
                    // Subscribing here, before Connect calls IConnection.Connect, means the first
                    // state reports of a new attempt already reach OnConnectionStateUpdated.
                    value.StateUpdated += OnConnectionStateUpdated;
                    value.ConnectionErrored += OnConnectionErrored;
                    value.DesyncDetected += OnDesyncDetected;

                    Logger.Log(AlertLevels.Debug, "FenlatecConnectionManager setting new connection");
                }

                _currentConnection = value;

                // The old connection is disposed even when the replacement is null, as happens
                // during teardown and in Dispose.
                oldConnection?.Dispose();
            }
        }

        /// <summary>
        /// CleanupConnection increments this only for connections whose HasSuccessfullyConnected is
        /// true, so failed attempts are not counted as disconnects.
        /// </summary>
        public int Disconnects { get; private set; }

        /// <summary>
        /// Returns false when there is no connection. Otherwise it asks the connection itself,
        /// which can disagree with CurrentState until VerifyConnectionState runs.
        /// </summary>
        public bool IsConnected => CurrentConnection?.CheckForActiveConnection() ?? false;

        public bool IsTroubleshooting => _automaticTroubleshooter.IsTroubleshooting;

        public FenlatecConnectCause? LastConnectCause { get; private set; }

        /// <summary>
        /// Disconnect sets this and OnConnectionErrored clears it. CleanupConnection reads it to
        /// tell whether a connection ended by the user's own request.
        /// </summary>
        public FenlatecDisconnectCause? LastDisconnectCause { get; private set; }

        public string CountryCode => ConnectionSelfMonitor.CountryCode;

        private IAuthManager AuthManager { get; }

        private IVpnConnectorFactory ConnectorFactory { get; }

        private ILogger Logger { get; }

        private IServicePropertiesManager ServicePropertiesManager { get; }

        private QuaveVia.Properties.IServiceSettings ServiceSettings { get; }

        #endregion

        #region Events

        public event Action<ConnectionErrorEventArgs> ConnectionErrored;
        public event Action<ConnectionStateEventArgs> ConnectionStateChanged;
        /// <summary>
        /// Raised whenever a request is refused because of the current state, when a null
        /// connection is terminated, after every restore attempt, and when a connection reports a
        /// desync. Each raise also queues VerifyConnectionState.
        /// </summary>
        public event Action DesyncDetected;
        public event Action<int> MtuOptimizationTestCompleted;
        public event Action MtuOptimizationTestFailed;
        public event Action<IPAddress> PublicIpAddressChanged;
        public event Action<string> CountryCodeChanged;
        /// <summary>
        /// Carries the overall troubleshooting status and one status per protocol. It is raised
        /// with Needed from HandleReconnecting, with progress from the troubleshooter, and with the
        /// result of a LogFile request.
        /// </summary>
        public event EventHandler<Tuple<Status, List<Tuple<Protocol, Status>>>> TroubleshootingStatusUpdated;

        #endregion

        #region Connect / Disconnect / Restore

        /// <summary>
        /// Returns false only when the update manager reports that a forced update is required, and
        /// it sends the IPC UpdateAvailable state before doing so. If no update manager is
        /// resolved, or any step throws, the method returns true, so a failed check never blocks
        /// connecting.
        /// </summary>
        public bool CheckCanConnect()
        {
            using (Logger.LogicalScope())
            {
                try
                {
                    var updateInfo = this.Resolve<IUpdatesManager>()?.UpdateAvailableInfo;
                    if (updateInfo?.IsForceUpdateRequired == true)
                    {
                        Logger.Log(AlertLevels.Info, "Sending UpdateAvailable event because Force App Update is Required");
                        this.Resolve<IIpcStateManager>().SendStateAsync(new UpdateAvailableIpcStateMessage(updateInfo));
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"Error occured when trying to send UpdateAvailable event: {e}");
                }

                return true;
            }
        }

        /// <summary>
        /// Gathers everything Connect needs from settings, the auth manager and the VelneLor
        /// manager into one ConnectionConfiguration.
        /// </summary>
        private ConnectionConfiguration BuildConnectionConfiguration()
        {
            using (Logger.LogicalScope())
            {
                // Get Alternate DNS IPv4 addresses from service settings.
                IPAddress primaryAlternateDns = null;
                IPAddress secondaryAlternateDns = null;
                if (ServiceSettings.AlternateDnsEnabled)
                {
                    try
                    {
                        // The two addresses are parsed in turn inside one try. If the primary
                        // parses and the secondary throws, the primary is kept and the secondary
                        // stays null. If the primary throws, both stay null. Either way the
                        // connection goes ahead.
                        primaryAlternateDns = IPAddress.Parse(ServiceSettings.AlternateDnsPrimary);
                        secondaryAlternateDns = IPAddress.Parse(ServiceSettings.AlternateDnsSecondary);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(AlertLevels.Error, $"Error while parsing alternate DNS settings" +
                                                      $" for `{ServiceSettings.AlternateDnsPrimary}` and `{ServiceSettings.AlternateDnsSecondary}`:" +
                                                      $" {e}");
                    }

                    Logger.Log(AlertLevels.Info,
                        $"Alternate DNS is enabled using {primaryAlternateDns} and {secondaryAlternateDns}");
                }
                else
                {
                    Logger.Log(AlertLevels.Info, $"Alternate DNS is disabled");
                }

                // get the selected VPN server, based on fastest server selected checkbox
                var credentials = AuthManager.GetCredentials();
                // A null server is what selects the fastest server when the property is set. The
                // unboxing cast throws if the property is missing or is not a bool.
                var server = (bool)ServicePropertiesManager.GetProperty("FastestServerSelected")
                    ? null
                    : this.Resolve<IVelneLorManager>().Server;

                var protocol = this.Resolve<IVelneLorManager>().Protocol;

                var connectionConfiguration = new ConnectionConfiguration
                {
                    Protocol = protocol,
                    VpnServer = server,
                    Credentials = credentials,
                    PrimaryAlternateDns = primaryAlternateDns,
                    SecondaryAlternateDns = secondaryAlternateDns
                };

                return connectionConfiguration;
            }
        }

        /// <summary>
        /// Returns true only when the new connection signals Connected before any cleanup signals a
        /// disconnect. Refusals by AutoReconnector, by troubleshooting or by a status other than
        /// Disconnected return false before any connection is created. Note that
        /// BuildConnectionConfiguration runs before those checks.
        /// </summary>
        public async Task<bool> Connect(FenlatecConnectCause cause)
        {
            using (Logger.LogicalScope())
            {
                var connectionConfiguration = BuildConnectionConfiguration();

                Logger.Log(AlertLevels.Info,
                    $"{nameof(FenlatecConnectionManager)}::Connect(): attempting new connection caused by {cause}");

                // AutoReconnector gets the first say, based on the new cause and the previous one,
                // before the state lock is even taken.
                if (!AutoReconnector.ProcessConnectAllowed(cause, LastConnectCause))
                {
                    Logger.Log(AlertLevels.Warn, $"AutoReconnectManager::Connect(): denied connection attempt");
                    return false;
                }

                ConnectionState oldState;
                ConnectionState newState;
                lock (_stateSyncLock)
                {
                    // Only the connect function used by TryTroubleshootingRequest passes
                    // AutoTroubleshoot, so only the troubleshooter can connect while a session
                    // runs.
                    if (IsTroubleshooting && cause != FenlatecConnectCause.AutoTroubleshoot)
                    {
                        Logger.Log(AlertLevels.Warn,
                            $"{nameof(FenlatecConnectionManager)}::Connect(): denying non-troubleshooting connection attempt while troubleshooting");
                        PublishDesyncDetected();
                        return false;
                    }

                    oldState = CurrentState;
                    if (oldState.Status != ConnectionStatus.Disconnected)
                    {
                        Logger.Log(AlertLevels.Warn,
                            $"{nameof(FenlatecConnectionManager)} denying connection attempt while {oldState}");
                        PublishDesyncDetected();
                        return false;
                    }

                    // Claiming Connecting inside the lock makes a second concurrent Connect see a
                    // non-Disconnected status and be refused.
                    CurrentState = new ConnectionState(ConnectionStatus.Connecting);
                    newState = CurrentState;
                }

                var succeeded = false;
                try
                {
                    Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} attempting to connect");

                    // Clears any used-up flag left from earlier attempts, so this attempt starts
                    // without it.
                    AutoReconnector.AccountUsedUp = false;

                    // Both signals are reset before the waits start, so a leftover signal from an
                    // earlier attempt cannot end this wait at once. A failed attempt, for example,
                    // leaves the disconnect signal set.
                    _connectSyncResetEvent.Reset();
                    _disconnectSyncResetEvent.Reset();

                    using (var cts = new CancellationTokenSource())
                    {
                        // Both waits are created before the connection exists, so a signal raised
                        // while IConnection.Connect is still running is seen. Whichever completes
                        // first decides the outcome.
                        var waitForConnected = _connectSyncResetEvent.WaitOneAsync(TimeSpan.FromMinutes(10), cts.Token);
                        var waitForDisconnected = _disconnectSyncResetEvent.WaitOneAsync(TimeSpan.FromMinutes(10), cts.Token);
                        var task = Task.WhenAny(waitForConnected, waitForDisconnected);

                        // Marked before the connection is created, so a drop during the attempt
                        // counts as a connection the manager wants, and auto-reconnect can follow.
                        _shouldBeConnected = true;
                        LastConnectCause = cause;

                        Logger.Log(AlertLevels.Debug,
                            $"{nameof(FenlatecConnectionManager)}::Connect(): getting current connection from IConnectionFactory. Connection {CurrentConnection?.ConnectionId}");

                        var factory = this.Resolve<IConnectionFactory>();
                        // The pre-increment passes the new count as the attempt number; on a third
                        // attempt the factory receives 3. Assigning CurrentConnection also
                        // subscribes the state and error handlers.
                        CurrentConnection = factory.GetConnection(connectionConfiguration.VpnServer,
                            connectionConfiguration.Protocol, ++ConnectionAttempts, cause);

                        Logger.Log(AlertLevels.Debug, 
                            $"{nameof(FenlatecConnectionManager)}::Connect(): publishing state update: previousStatus={oldState}, newStatus={newState}. Connection {CurrentConnection?.ConnectionId}");

                        // Published after CurrentConnection is assigned, because
                        // PublishStateUpdate puts the current connection into the event arguments.
                        PublishStateUpdate(oldState, newState);

                        Logger.Log(AlertLevels.Debug,
                            $"{nameof(FenlatecConnectionManager)}::Connect(): delegating connection attempt to {nameof(IConnection)}. Connection {CurrentConnection?.ConnectionId}");

                        // A false result means the connection could not even start. The waits are
                        // then dropped without being awaited, and the attempt counts as failed.
                        var connectResult = CurrentConnection.Connect(
                            connectionConfiguration.Credentials,
                            connectionConfiguration.PrimaryAlternateDns,
                            connectionConfiguration.SecondaryAlternateDns,
                            connectionConfiguration.AutomaticPortSelectionEnabled);

                        Logger.Log(AlertLevels.Debug,
                            $"{nameof(FenlatecConnectionManager)}::Connect(): {nameof(IConnection)} returned {connectResult}. Connection {CurrentConnection?.ConnectionId}");

                        if (connectResult)
                        {
                            Logger.Log(AlertLevels.Debug,
                                $"{nameof(FenlatecConnectionManager)}::Connect(): {nameof(IConnection)} successfully started connection process. Connection {CurrentConnection?.ConnectionId}");

                            var completedTask = await task.ConfigureAwait(false);

                            Logger.Log(AlertLevels.Debug,
                                $"{nameof(FenlatecConnectionManager)}::Connect(): {(completedTask == waitForConnected ? "Connecting" : "Disconnecting")} task complated first. Task completion status is {completedTask.Status}. Connection {CurrentConnection?.ConnectionId}");

                            // Example: if the attempt fails and CleanupConnection sets the
                            // disconnect signal first, completedTask is the disconnect wait and
                            // succeeded stays false.
                            succeeded = completedTask == waitForConnected && completedTask.Status == TaskStatus.RanToCompletion;
                        }
                        else
                        {
                            Logger.Log(AlertLevels.Warn,
                                $"{nameof(FenlatecConnectionManager)}::Connect(): {nameof(IConnection)} could not start connection process (returned: {connectResult}). Connection {CurrentConnection?.ConnectionId}");
                        }
                    }
                }
                finally
                {
                    Logger.Log(AlertLevels.Info,
                        $"{nameof(FenlatecConnectionManager)}::Connect(): {(succeeded ? "succeeded" : "failed")} to connect. Connection {CurrentConnection?.ConnectionId}");

                    // The finally block runs after success, failure and exceptions alike, so the
                    // signal resets and the background verification always happen.
                    if (succeeded)
                    {
                        lock (_stateSyncLock)
                        {
                            oldState = CurrentState;
                            Logger.Log(AlertLevels.Debug,
                                $"{nameof(FenlatecConnectionManager)}::Connect(): CurrentState is {oldState}). Connection {CurrentConnection?.ConnectionId}");

                            // Only Connecting or Restoring is promoted. A status the connection
                            // has already moved to, such as Connected or Disconnecting, is left
                            // untouched.
                            if (oldState.Status == ConnectionStatus.Connecting ||
                                oldState.Status == ConnectionStatus.Restoring)
                            {
                                Logger.Log(AlertLevels.Debug,
                                    $"{nameof(FenlatecConnectionManager)}::Connect(): setting CurrentState to Connected (previousStatus={oldState}). Connection {CurrentConnection?.ConnectionId}");
                                CurrentState = ConnectionState.Connected;
                            }

                            newState = CurrentState;
                            Logger.Log(AlertLevels.Info,
                                $"{nameof(FenlatecConnectionManager)}::Connect(): Now CurrentState is {newState}). Connection {CurrentConnection?.ConnectionId}");
                        }

                        // A status that had moved on to Disconnecting is neither published as
                        // Connected nor allowed to reset the reconnect bookkeeping.
                        if (newState.Status == ConnectionStatus.Connected)
                        {
                            Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)}::Connect(): publishing connection state. Connection {CurrentConnection?.ConnectionId}");

                            AutoReconnector.Reset();

                            PublishStateUpdate(oldState, newState);
                        }
                    }

                    // Check that connection error event or something else hasn't destroyed connection
                    _connectSyncResetEvent.Reset();
                    // A failed attempt leaves the disconnect signal set: a disconnect that cancelled
                    // the attempt may still be waiting for it.
                    if (succeeded)
                    {
                        _disconnectSyncResetEvent.Reset();
                    }

                    Logger.Log(AlertLevels.Debug,
                        $"{nameof(FenlatecConnectionManager)}::Connect(): veryfying connection state... Connection {CurrentConnection?.ConnectionId}");

                    // Runs on the thread pool and takes the state lock itself. This catches a
                    // connection that was cleared, or that dropped, while the attempt finished.
                    Task.Run(() => VerifyConnectionState());
                }

                Logger.Log(AlertLevels.Debug,
                    $"{nameof(FenlatecConnectionManager)}.Connect(): returning {succeeded}. Connection {CurrentConnection?.ConnectionId}");

                return succeeded;
            }
        }

        /// <summary>
        /// Allowed from Connected, Connecting or Restoring; any other status is refused with a
        /// desync. Disconnecting during Connecting is how an attempt in progress gets cancelled.
        /// </summary>
        public async Task<bool> Disconnect(FenlatecDisconnectCause cause)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)} attempting disconnection caused by {cause}");

                ConnectionState oldState;
                ConnectionState newState;
                lock (_stateSyncLock)
                {
                    oldState = CurrentState;
                    if (oldState.Status != ConnectionStatus.Connected &&
                        oldState.Status != ConnectionStatus.Restoring &&
                        oldState.Status != ConnectionStatus.Connecting)
                    {
                        Logger.Log(AlertLevels.Warn,
                            $"{nameof(FenlatecConnectionManager)} denying disconnection attempt while {oldState}");
                        PublishDesyncDetected();
                        return false;
                    }

                    CurrentState = new ConnectionState(
                        ConnectionStatus.Disconnecting, ConnectionSubStatus.Disconnecting);
                    newState = CurrentState;
                }

                try
                {
                    // Whether the cause counts as manual decides userInitiated. That in turn sets
                    // _shouldBeConnected, which decides whether an auto-reconnect may follow.
                    var disconnectTypeText = cause.IsManualReason() ? "Manual" : "Non-manual";
                    Logger.Log(AlertLevels.Info, disconnectTypeText + " Disconnection triggered: " + EnumUtilities.GetEnumDescription(cause));

                    LastDisconnectCause = cause;
                    PublishStateUpdate(oldState, newState);

                    using (var cts = new CancellationTokenSource())
                    {
                        // Give it a bit of time to close things off (not forever, but also give email/auth calls
                        // a bit of time as well)
                        _disconnectSyncResetEvent.Reset();
                        var waitForDisconnected =
                            _disconnectSyncResetEvent.WaitOneAsync(TimeSpan.FromMinutes(1), cts.Token);

                        // If CurrentConnection is null, TerminateConnection only raises a desync.
                        // Nothing then sets the disconnect signal, so the wait runs until its
                        // one-minute limit.
                        TerminateConnection(CurrentConnection, cause.IsManualReason());

                        // The awaited result is not inspected. True comes back once the wait ends
                        // without throwing, whether or not the disconnect signal arrived.
                        await waitForDisconnected.ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)} forcefuly terminating and tearing down connection" +
                                                  $" after error while disconnecting: {e}");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Runs synchronously and tries to adopt a VPN connection that already exists. It claims
        /// Connecting with the Restoring substatus so other requests are refused meanwhile.
        /// </summary>
        public bool TryRestoreConnection(IVpnServer server, Protocol protocol)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)} attempting to restore {protocol} connection");

                lock (_stateSyncLock)
                {
                    if (IsTroubleshooting)
                    {
                        Logger.Log(AlertLevels.Warn,
                            $"{nameof(FenlatecConnectionManager)} denying connection-restoration attempt during troubleshooting");
                        PublishDesyncDetected();
                        return false;
                    }

                    if (CurrentState.Status != ConnectionStatus.Disconnected)
                    {
                        Logger.Log(AlertLevels.Warn,
                            $"{nameof(FenlatecConnectionManager)} denying connection-restoration attempt while {CurrentState}");
                        PublishDesyncDetected();
                        return false;
                    }

                    CurrentState = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Restoring);
                }

                Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)} attempting to restore connection");

                var succeeded = false;
                try
                {
                    // The process working directory is set to the folder of the executing
                    // assembly, so relative paths used afterwards resolve there. If that folder
                    // cannot be found, false is returned, and the finally block still resets the
                    // state.
                    var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (currentDir == null)
                    {
                        return false;
                    }

                    Directory.SetCurrentDirectory(currentDir);

                    var factory = this.Resolve<IConnectionFactory>();
                    var connection = factory.GetConnection(server, protocol);

                    // Short-circuits: the live check only runs if the restore itself reported
                    // success.
                    succeeded = connection.RestoreIfExisingConnectionExists() && connection.CheckForActiveConnection();
                    if (succeeded)
                    {
                        // make sure no one else is connected after we've restored our connection
                        // in case of kill switch race condition issues.
                        CurrentConnection = connection;

                        if (!connection.CheckForActiveConnection())
                        {
                            succeeded = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error,
                        $"{nameof(FenlatecConnectionManager)} encountered error while attempting to restore connection: {e}");
                }
                finally
                {
                    Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)} {(succeeded ? "successfully restored" : "failed to restore")} {protocol} connection");

                    // On failure the state goes back to Disconnected and any connection adopted in
                    // the try block is released. That release disposes it through the setter. The
                    // attempt is then counted.
                    if (!succeeded)
                    {
                        lock (_stateSyncLock)
                        {
                            CurrentState = ConnectionState.Disconnected;
                            CurrentConnection = null;
                        }

                        ConnectionAttempts++;
                    }
                    else
                    {
                        SetStateAndPublishIfNew(ConnectionStatus.Connected);
                    }
                }

                // Runs after every restore, whatever the outcome, so listeners re-sync and
                // VerifyConnectionState gets queued.
                Task.Run(() => PublishDesyncDetected());

                return succeeded;
            }
        }

        /// <summary>
        /// Returns true when a request has been handled, even if a troubleshooting session found no
        /// working protocol. It returns false for a refused Start, for Cancel when no session runs,
        /// and for unknown requests. The forced-update check applies to every request, Cancel
        /// included.
        /// </summary>
        public async Task<bool> TryTroubleshootingRequest(Request request)
        {
            using (Logger.LogicalScope())
            {
                if (!CheckCanConnect())
                {
                    Logger.Log(AlertLevels.Warn, "Automatic troubleshooting failed to start because the Force App Update is required.");
                    return false;
                }

                Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)} attempting troubleshooting {request} request");

                if (request == Request.Start)
                {
                    // get trigger
                    var troubleshootingTrigger = _troubleshootingTrigger;
                    // The trigger only exists if HandleReconnecting saw a connection end with a
                    // result the troubleshooter wanted to examine.
                    if (troubleshootingTrigger == null)
                    {
                        Logger.Log(AlertLevels.Error, "Automatic troubleshooting failed to start because the " +
                                                      "failed protocol that triggered troubleshooting could not be found.");
                        return false;
                    }

                    var accountProtocols = AuthManager.AccountSettingsBag?.AccountProtocols;
                    if ((accountProtocols?.Count ?? 0) < 1)
                    {
                        Logger.Log(AlertLevels.Error, "Automatic troubleshooting failed to start because no protocols are available to the user.");
                        return false;
                    }

                    var failedProtocol = troubleshootingTrigger.Item1;
                    var failedResult = troubleshootingTrigger.Item2;
                    Logger.Log(AlertLevels.Warn, "Automatic troubleshooting started after " +
                                                 $"{failedProtocol} failed with {failedResult}");

                    // connect function
                    Func<Protocol, Task<bool>> connect = (protocol) =>
                    {
                        Logger.Log(AlertLevels.Info, $"Troubleshooting {protocol}");
                        // The VPN Protocol needs to be set at the time Connect() is called
                        this.ServicePropertiesManager.SetProperty("VpnProtocol", protocol);
                        return Connect(FenlatecConnectCause.AutoTroubleshoot);
                    };

                    Protocol? successfulProtocol = null;
                    try
                    {
                        // The troubleshooter calls connect for each protocol it tries and passes
                        // progress to HandleTroubelshootingStatusUpdate. It returns the first
                        // protocol that worked, or null.
                        successfulProtocol = await _automaticTroubleshooter.TroubleshootConnection(
                            failedProtocol, accountProtocols, connect, HandleTroubelshootingStatusUpdate).ConfigureAwait(false);
                        if (successfulProtocol != null)
                        {
                            Logger.Log(AlertLevels.Info, $"Automatic troubleshooting succeeded" +
                                                         $" with protocol {successfulProtocol}");
                        }
                        else
                        {
                            Logger.Log(AlertLevels.Warn, "Automatic troubleshooting failed; restoring original protocol");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(AlertLevels.Error, $"Automatic troubleshooting failed: {e}");
                        // The finally block below still runs before the exception leaves, so the
                        // protocol setting is restored even on error.
                        throw; // bubble up to IPC
                    }
                    finally
                    {
                        // restore original protocol
                        this.ServicePropertiesManager.SetProperty("VpnProtocol", successfulProtocol ?? failedProtocol);
                    }
                    return true;
                }

                if (request == Request.Cancel)
                {
                    if (_automaticTroubleshooter.IsTroubleshooting)
                    {
                        _automaticTroubleshooter.Cancel();
                        // The Disconnect task is not awaited. True is returned while the
                        // disconnect may still be in progress.
                        Disconnect(FenlatecDisconnectCause.DisconnectTroubleshooting);

                        return true;
                    }
                }
                else if (request == Request.DisconnectVPN)
                {
                    Disconnect(FenlatecDisconnectCause.DisconnectTroubleshooting);
                    return true;
                }
                else if (request == Request.ResetCancel)
                {
                    // no action necessary
                    return true;
                }
                else if (request == Request.LogFile)
                {
                    // A snapshot of LastResults is copied into a List, because the event type
                    // needs a List.
                    var status = await _automaticTroubleshooter.GenerateLogFile().ConfigureAwait(false) ? Status.Completed : Status.Failed;
                    var tup = Tuple.Create(status, _automaticTroubleshooter.LastResults.ToList());
                    TroubleshootingStatusUpdated?.Invoke(this, tup);
                    return true;
                }

                // This point is reached by a Cancel request when no session is running, and by any
                // request value not handled above.
                Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)} could not process troubleshooting {request} request");
                return false;
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Disposes an ended connection, counts it, and sets the disconnect signal that Connect and
        /// Disconnect wait on. It then decides whether the end calls for troubleshooting or
        /// reconnecting. A null connection returns early, without setting the signal.
        /// </summary>
        private void CleanupConnection(IConnection connection)
        {
            using (Logger.LogicalScope())
            {
                if (connection == null)
                {
                    Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} ignoring clean up of null connection");
                    return;
                }

                try
                {
                    using (connection)
                    {
                        Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)}" +
                                                     $"cleaning up {connection.Protocol} connection ({connection.Cause})");

                        if (connection.HasSuccessfullyConnected)
                        {
                            Logger.Log(AlertLevels.Debug, $"{connection.Protocol} connection had successfully connected");
                            Disconnects++;
                        }

                        ConnectionSelfMonitor.Trigger();
                    }
                }
                finally
                {
                    // regardless, set the synctimer
                    _disconnectSyncResetEvent.Set();
                }

                // The connection's properties are read here after the using block has disposed it.
                // Worked case: after a manual disconnect whose result was Blocked, the clause is
                // false and nothing follows. After a manual disconnect with any other result,
                // HandleReconnecting still runs, but _shouldBeConnected is false there.
                if (VerifyConnectionErrorIsNotDriverRelated(connection.ConnectionError) &&

                    // Don't try to reconnect if the connection attempt got cancelled
                    // and the reason is manual attempt to disconnect.
                    connection.ResultMessage != ConnectionAnalyticsResults.ConnectionCanceled &&

                    // The user disconnected manually, and as they disconnect,
                    // we don't want to reconnect right after
                    !(LastDisconnectCause?.IsManualReason() == true
                     &&
                     // Throughput was 0 when we were manually disconnected, because the user told us to.
                     connection.ResultMessage == ConnectionAnalyticsResults.Blocked))
                {
                    // Disconnect reason changes afrter throughput failure is detected.
                    // So we need to save the connect cause before that happens.
                    Logger.Log(AlertLevels.Debug, $"Last known connect cause was {LastConnectCause}");

                    HandleReconnecting(connection);
                }

                ConnectionSelfMonitor.Trigger();
            }
        }

        /// <summary>
        /// Chooses between asking for troubleshooting and reconnecting automatically. Asking for
        /// troubleshooting does not start a session. It stores the trigger and raises a Needed
        /// status, and a later Start request uses that trigger.
        /// </summary>
        private void HandleReconnecting(IConnection endedConnection)
        {
            using (Logger.LogicalScope())
            {
                if (!CheckCanConnect())
                {
                    Logger.Log(AlertLevels.Warn, "Auto Reconnect wasn't initiated because the Force App Update is required.");
                    return;
                }

                Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} handling special reconnection for {endedConnection?.Protocol ?? (Protocol) byte.MaxValue} connection");

                // check for auto-troubleshoot
                if (endedConnection != null && !IsTroubleshooting &&
                    _automaticTroubleshooter.ShouldTroubleshoot(endedConnection.ResultMessage))
                {
                    Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} initiating troubleshooting process");

                    var failedProtocol = endedConnection.Protocol;
                    var failedResult = endedConnection.ResultMessage;

                    // save information for future troubleshooting session
                    _troubleshootingTrigger = Tuple.Create(failedProtocol, failedResult);

                    var accountProtocols = AuthManager.AccountSettingsBag?.AccountProtocols;
                    // A null result from the troubleshooter becomes an empty list, which takes the
                    // empty-list path below.
                    var protocolListing = (_automaticTroubleshooter.GetOrderedProtocolsForTesting(
                            failedProtocol, accountProtocols)
                        ?.Select(protocol => Tuple.Create(protocol, Status.Initial))
                        .ToList()) ?? new List<Tuple<Protocol, Status>>();
                    var troubleshootingStatus = Status.Needed;

                    if (protocolListing.Count < 1)
                    {
                        Logger.Log(AlertLevels.Warn, "Skipping troubleshooting - no protocols available");

                        _troubleshootingTrigger = null;
                        return;
                    }

                    Logger.Log(AlertLevels.Debug,
                        $"{nameof(FenlatecConnectionManager)} starting troubleshooting for {string.Join(", ", protocolListing)}");

                    TroubleshootingStatusUpdated?.Invoke(this,
                        Tuple.Create(troubleshootingStatus, protocolListing));

                    return;
                }

                // check for auto-reconnect
                Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} checking for auto-reconnect ({LastConnectCause}, {_shouldBeConnected})");
                // A connection made by the troubleshooter is never auto-reconnected from here,
                // whatever ShouldReconnect would say.
                if (LastConnectCause != FenlatecConnectCause.AutoTroubleshoot
                    && AutoReconnector.ShouldReconnect(
                        LastConnectCause,
                        _shouldBeConnected,
                        out var newConnectCause))
                {
                    if (newConnectCause != FenlatecConnectCause.ConnectOnStartup)
                    {
                        // ReconnectAfterVersionUpgrade will still be passed in to
                        // record what triggered it
                        newConnectCause = FenlatecConnectCause.AutoReconnect;
                    }

                    var lastConnection = LastConnection;
                    // After a power-state error the reconnect waits five seconds. By then the
                    // connection that ended is the one in LastConnection.
                    if (lastConnection?.ConnectionError?.ErrorType == ConnectionErrorType.PowerState)
                    {
                        // This happens when the computer goes into sleep mode or was hibernated.
                        // A successful connection would be caught so we should do nothing here.
                        // If the first reconnection attempt fails, we want to reconnect again after a delay.
                        // Sometimes OpenVPN and its driver crashes, or the TAP driver has a problem.
                        // The issue with the PowerState ConnectionError code and its problems was first noted on Windows 7,
                        // but we hav ealso seen it in Windows 8 and 10.
                        Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} triggering delayed auto-reconnect" +
                                                     $" for {newConnectCause} after power-state failure");

                        Task.Delay(TimeSpan.FromSeconds(5))
                            .ContinueWith((a) =>
                            {
                                var connectionState = CurrentState;

                                var expectedConnectionId = lastConnection.ConnectionId;
                                var foundConnectionId = LastConnection?.ConnectionId;

                                // Example: if any Connect assigned a connection in those five
                                // seconds, the setter replaced LastConnection (with null when
                                // coming from null). The IDs then differ and the delayed reconnect
                                // is skipped.
                                if (foundConnectionId == expectedConnectionId &&
                                    connectionState == ConnectionState.Disconnected)
                                {
                                    Logger.Log(AlertLevels.Debug,
                                        "Auto-reconnecting after delay for power-state failure");
                                    a = Connect(newConnectCause);
                                }
                                else
                                {
                                    // Connection ID mismatch means we already got a new connection
                                    Logger.Log(AlertLevels.Debug,
                                        $"Skipping auto-reconnect after power-state failure because" +
                                        $" a new connection has already started after the" +
                                        $" triggering power-state failure" +
                                        $" (expected connection ID: {expectedConnectionId};" +
                                        $" found connection ID: {foundConnectionId};" +
                                        $" current connection state: {connectionState})");
                                }
                            });
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} triggering auto-reconnect for {newConnectCause}");
                        // The returned task is not awaited, so the reconnect runs on while cleanup
                        // continues.
                        Connect(newConnectCause);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the troubleshooter's IList into a List to match the public event's type.
        /// </summary>
        private void HandleTroubelshootingStatusUpdate(object sender, Tuple<Status, IList<Tuple<Protocol, Status>>> statuses)
        {
            TroubleshootingStatusUpdated?.Invoke(sender, Tuple.Create(statuses.Item1, statuses.Item2.ToList()));
        }

        /// <summary>
        /// Clearing LastDisconnectCause means a connection that ends after an error is not treated
        /// as a manual disconnect in CleanupConnection. Exceptions thrown by subscribers are logged
        /// and swallowed.
        /// </summary>
        private void OnConnectionErrored(object sender, ConnectionErrorEventArgs e)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} received report of connection error {e?.ConnectionError} ({e?.ConnectionError?.ErrorType})");
                if (e == null) return;

                try
                {
                    LastDisconnectCause = null;
                    ConnectionErrored?.Invoke(e);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error,
                        $"Suppressing error from subscriber when publishing connection error: {ex}");
                }
            }
        }
        
        /// <summary>
        /// Mirrors the current connection's reported state into CurrentState and republishes it.
        /// When the connection reaches Disconnected, it clears the connection and runs cleanup.
        /// oldStates is read before the lock, so it is the state as the update found it.
        /// </summary>
        private void OnConnectionStateUpdated(ConnectionStateEventArgs e)
        {
            using (Logger.LogicalScope())
            {
                if (e == null)
                {
                    Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} ignoring null connection-state update");
                    return;
                }

                var callingConnection = e.Connection;
                var newStates = e.NewStates;
                var oldStates = CurrentState;
                // Reports from connections other than the current one are dropped, such as one
                // already replaced or torn down.
                if (callingConnection == null || !Equals(callingConnection, CurrentConnection))
                {
                    Logger.Log(AlertLevels.Warn, 
                        $"{nameof(FenlatecConnectionManager)} ignoring connection-state for {(callingConnection == null ? "null" : "old")} connection");
                    return;
                }

                Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} processing connection-state update" +
                                              $" of {newStates} from {oldStates}");

                if (oldStates.Status != ConnectionStatus.Connected &&
                    newStates.Status == ConnectionStatus.Connected)
                {
                    // Releases the connect wait in Connect. This happens before CurrentState is
                    // written below, so Connect's own finally may be first to write Connected.
                    _connectSyncResetEvent.Set();

                    if (callingConnection.HasSuccessfullyConnected)
                    {
                        ConnectionSuccesses++;
                    }

                    if (IsTroubleshooting)
                    {
                        Logger.Log(AlertLevels.Warn, $"Automatic troubleshooting succeeded with {callingConnection.Protocol}");
                    }
                }

                // Forward if our own state is in a later stage (extra buffer against out-of-order events),
                // but allow the change as long as it's coming from a teardown.
                var shouldAllowInternalStateUpdate = newStates.Status >= oldStates.Status ||
                                                     newStates.Status == ConnectionStatus.Disconnecting ||
                                                     newStates.Status == ConnectionStatus.Disconnected;

                Logger.Log(AlertLevels.Debug,
                    $"{nameof(FenlatecConnectionManager)}" +
                    $"{(shouldAllowInternalStateUpdate ? "" : " not")} advancing internal state on connection-state update");

                var triggeredTeardown = false;
                lock (_stateSyncLock)
                {
                    if (CurrentState != newStates && shouldAllowInternalStateUpdate)
                    {
                        Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} updated internal state from {oldStates} to {newStates}");

                        // Only a move into Disconnected from some other status clears the
                        // connection. The setter unsubscribes and disposes it, and the cleanup
                        // then runs outside the lock.
                        if (CurrentState.Status != ConnectionStatus.Disconnected &&
                            newStates.Status == ConnectionStatus.Disconnected)
                        {
                            triggeredTeardown = true;
                            CurrentConnection = null;
                        }

                        CurrentState = newStates;
                    }
                }

                // Publishing depends only on the ordering check, so a report equal to the current
                // state is still published. PublishStateUpdate reads CurrentConnection, so after a
                // teardown the Disconnected event carries a null connection.
                if (shouldAllowInternalStateUpdate)
                {
                    Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} publishing {newStates} state");
                    PublishStateUpdate(oldStates, newStates);
                }

                if (triggeredTeardown)
                {
                    Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} tearing down connection after disconnected");
                    // the connection has completely disconnected and has returned
                    // nothing for us to do, so we can clean up.
                    CleanupConnection(callingConnection);
                }
            }
        }

        private void OnDesyncDetected(object sender, EventArgs e)
        {
            Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} detected state desync");

            PublishDesyncDetected();
        }

        private void OnPublicIpChanged(IPAddress newAddress)
        {
            PublicIpAddressChanged?.Invoke(newAddress);
        }

        private void OnCountryCodeChanged(string countryCode)
        {
            CountryCodeChanged?.Invoke(countryCode);
        }

        /// <summary>
        /// Queues VerifyConnectionState on the thread pool and then raises DesyncDetected on the
        /// calling thread, even when that caller holds the state lock.
        /// </summary>
        private void PublishDesyncDetected()
        {
            Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} publishing desync");

            Task.Run(() => VerifyConnectionState());

            DesyncDetected?.Invoke();
        }

        /// <summary>
        /// The event arguments use CurrentConnection at the moment of publishing, not the
        /// connection that caused the change. Exceptions from subscribers reach the caller.
        /// </summary>
        private void PublishStateUpdate(ConnectionState oldStates, ConnectionState newStates)
        {
            Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} " +
                                          $"Publishing state update from {oldStates} to {newStates}");

            var stateUpdatedArgs = new ConnectionStateEventArgs(CurrentConnection, newStates, oldStates);
            ConnectionStateChanged?.Invoke(stateUpdatedArgs);
        }

        /// <summary>
        /// Changes only the status part of the state through With, and publishes only if the state
        /// really changed. Example: a call with Disconnected from Connected publishes once, and a
        /// second identical call logs a warning and returns. VerifyConnectionState calls this while
        /// holding _stateSyncLock. The lock is re-entrant on the same thread, so the inner lock
        /// succeeds.
        /// </summary>
        private void SetStateAndPublishIfNew(ConnectionStatus newStatus)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} processing new state {newStatus}");

                ConnectionState oldState;
                ConnectionState newState;
                lock (_stateSyncLock)
                {
                    oldState = CurrentState;
                    if (oldState.Status != newStatus)
                    {
                        CurrentState = oldState.With(newStatus);
                    }

                    newState = CurrentState;
                }

                if (oldState == newState)
                {
                    Logger.Log(AlertLevels.Warn,
                        $"{nameof(FenlatecConnectionManager)} ignoring state update from {oldState} to {newStatus}");
                    return;
                }

                try
                {
                    Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} updated state from {oldState} to {newStatus}");
                    PublishStateUpdate(oldState, newState);
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)}" +
                                                  $" suppressing error from subscriber when publishing state udpate: {e}");
                }
            }
        }

        /// <summary>
        ///     Send a disconnect requst to the IConnection.
        /// </summary>
        private void TerminateConnection(IConnection connection, bool userInitiated)
        {
            using (Logger.LogicalScope())
            {
                if (connection == null)
                {
                    Logger.Log(AlertLevels.Warn, $"{nameof(FenlatecConnectionManager)} ignoring termination of null connection");
                    PublishDesyncDetected();
                    return;
                }

                try
                {
                    Logger.Log(AlertLevels.Debug, $"{nameof(FenlatecConnectionManager)} " +
                                                  $"terminating connection {(userInitiated ? "" : "un")}intentionally by the user");

                    // Set before asking the connection to disconnect, so the cleanup that follows
                    // sees the right value when auto-reconnect is considered. Errors are logged
                    // and swallowed; Disconnect's wait then ends by its limit unless cleanup still
                    // signals.
                    _shouldBeConnected = !userInitiated;
                    connection.Disconnect(userInitiated);
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)}" +
                                                  $" suppressing error while terminating {connection.Protocol} connection: {e}");
                }
            }
        }

        /// <summary>
        ///     Ensure that CurrentState and CurrentConnection are in agreement.
        /// </summary>
        private void VerifyConnectionState()
        {
            // All checks run under the state lock. Connected needs a connection that has connected
            // and is still active; otherwise the status becomes Disconnected, and a non-live
            // connection is cleaned up. A leftover connection while Disconnected or OptimizeMtu is
            // cleaned up the same way. Connected or Disconnecting without a connection becomes
            // Disconnected. Connecting is left alone in both cases.
            using (Logger.LogicalScope())
            {
                Logger.Log(AlertLevels.Info, $"{nameof(FenlatecConnectionManager)} verifying internal state");

                lock (_stateSyncLock)
                {
                    var stateStatus = CurrentState.Status;
                    var connection = CurrentConnection;

                    // verify that we have an connection if we're supposed to
                    if (stateStatus == ConnectionStatus.Connected)
                    {
                        if (connection == null)
                        {
                            Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)}" +
                                                          $" resetting connection state while {stateStatus} with null connection");

                            SetStateAndPublishIfNew(ConnectionStatus.Disconnected);
                            return;
                        }

                        if (!connection.HasSuccessfullyConnected ||
                            !connection.CheckForActiveConnection())
                        {
                            Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)}" +
                                                          $" resetting connection state while {stateStatus} with non-live connection");

                            SetStateAndPublishIfNew(ConnectionStatus.Disconnected);
                            // CleanupConnection runs here with the lock still held, including any
                            // auto-reconnect or troubleshooting decision it makes.
                            CleanupConnection(connection);
                            return;
                        }
                    }

                    // verify that we don't have a connection if we're not supposed to, e.g.
                    // from an inverse timing issue regarding the clean-up
                    if (connection == null)
                    {
                        if (stateStatus == ConnectionStatus.Connected ||
                            stateStatus == ConnectionStatus.Disconnecting)
                        {
                            Logger.Log(AlertLevels.Error, $"{nameof(FenlatecConnectionManager)}" +
                                                          $" tearing down null connection while {stateStatus}");

                            SetStateAndPublishIfNew(ConnectionStatus.Disconnected);
                        }
                    }
                    else if (stateStatus == ConnectionStatus.Disconnected ||
                             stateStatus == ConnectionStatus.OptimizeMtu)
                    {
                        Logger.Log(AlertLevels.Error,
                            $"{nameof(FenlatecConnectionManager)} terminating live connection while {stateStatus}");

                        SetStateAndPublishIfNew(ConnectionStatus.Disconnected);
                        CleanupConnection(connection);
                    }
                }
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the result is true when there is no error, or when
        /// the code matches none of the four driver-related codes. CleanupConnection does not
        /// reconnect after a driver error.
        /// </summary>
        private bool VerifyConnectionErrorIsNotDriverRelated(ConnectionError connectionError)
        {
            return connectionError == null ||
                   connectionError.Code != (int) GenericConnectionError.DriverIssue &&
                   connectionError.Code != (int) OpenVpnErrors.DriverIssue &&
                   connectionError.Code != (int) OpenVpnOpenSslErrors.DriverIssue &&
                   connectionError.Code != (int) OpenVpnConfigurationErrors.DatapathPushErrorWindows;
        }

        #endregion

        #region MTU Over-ride Tests

        /// <summary>
        /// Runs an MTU test on its own VPN connector, separate from CurrentConnection, while the
        /// status is OptimizeMtu. It returns true and raises MtuOptimizationTestCompleted only when
        /// a result arrives. Every other ending after the try block raises
        /// MtuOptimizationTestFailed and returns false.
        /// </summary>
        public async Task<bool> OptimizeMtuAsync(ConnectionConfiguration connConfig,
            VpnConnectionConfig openVpnConfig)
        {
            lock (_stateSyncLock)
            {
                if (IsTroubleshooting)
                {
                    Logger.Log(AlertLevels.Warn, "Suppressing MTU optimization during troubleshooting");
                    PublishDesyncDetected();
                    return false;
                }

                if (CurrentState.Status != ConnectionStatus.Disconnected)
                {
                    Logger.Log(AlertLevels.Error, "MTU-optimization tests cannot run while another connection is live.");
                    PublishDesyncDetected();
                    return false;
                }

                // Claiming OptimizeMtu keeps Connect and TryRestoreConnection out for the length
                // of the test. VerifyConnectionState also cleans up any IConnection present under
                // this status.
                CurrentState = CurrentState.With(ConnectionStatus.OptimizeMtu);
            }

            try
            {
                var server = connConfig.VpnServer;
                var protocol = connConfig.Protocol;
                var credentials = connConfig.Credentials;
                var primaryAlternateDns = connConfig.PrimaryAlternateDns;
                var secondaryAlternateDns = connConfig.SecondaryAlternateDns;

                Logger.Log(AlertLevels.Info, $"Running MTU-optimization tests" +
                                             $" for '{server.Fqdn}' at {server.GetIpFor(protocol)}" +
                                             $" over protocol {protocol.ToFriendlyString()}");

                var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (currentDir == null)
                {
                    // This return skips the failure event further down, although the finally block
                    // still puts the status back to Disconnected.
                    return false;
                }

                Directory.SetCurrentDirectory(currentDir);

                using (var cts = new CancellationTokenSource())
                {
                    _mtuTestSyncResetEvent.Reset();
                    // The wait starts before the connector is created, so a completion or error
                    // raised during RunOptimizeMtuTest still ends it. It is capped at ten minutes.
                    var waitForMtuTestFinish = _mtuTestSyncResetEvent.WaitOneAsync(TimeSpan.FromMinutes(10), cts.Token);

                    _mtuTestVpnConnector = ConnectorFactory.GetVPNConnector(protocol, false);
                    _mtuTestVpnConnector.DnsIpAddress = primaryAlternateDns;
                    _mtuTestVpnConnector.DnsIpAddressAlt = secondaryAlternateDns;

                    // Connection errors, desyncs and MTU-specific errors all release the wait
                    // without setting a result, so they end as failures.
                    _mtuTestVpnConnector.ConnectionError += OnMtuTestError;
                    _mtuTestVpnConnector.DesyncDetected += OnMtuTestError;
                    _mtuTestVpnConnector.GetOptimizedMtuErrorEvent += OnMtuTestError;
                    _mtuTestVpnConnector.GetOptimizedMtuCompletedEvent += OnMtuTestComplete;

                    _mtuTestVpnConnector.RunOptimizeMtuTest(server, openVpnConfig, credentials);

                    await waitForMtuTestFinish.ConfigureAwait(false);

                    // Example: StopOptimizeMtuTest releases the wait without a result, so this
                    // check fails and the method reports failure.
                    if (_mtuOptimizationResult != null)
                    {
                        MtuOptimizationTestCompleted?.Invoke(_mtuOptimizationResult.Value);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error, $"Error while running MTU-optimization tests: {e}");
            }
            finally
            {
                if (_mtuTestVpnConnector != null)
                {
                    // The handlers are unhooked first and the shared fields cleared under the
                    // lock. Only then is the test cancelled and the process killed. The using
                    // block disposes the connector last.
                    using (var mtuTestVpnConnector = _mtuTestVpnConnector)
                    {
                        mtuTestVpnConnector.ConnectionError -= OnMtuTestError;
                        mtuTestVpnConnector.DesyncDetected -= OnMtuTestError;
                        mtuTestVpnConnector.GetOptimizedMtuErrorEvent -= OnMtuTestError;
                        mtuTestVpnConnector.GetOptimizedMtuCompletedEvent -= OnMtuTestComplete;

                        lock (_stateSyncLock)
                        {
                            _mtuOptimizationResult = null;
                            _mtuTestVpnConnector = null;
                            // Set unconditionally here, unlike the branch below, which only resets
                            // a status that is still OptimizeMtu.
                            CurrentState = ConnectionState.Disconnected;
                        }

                        mtuTestVpnConnector.CancelOptimizeMtuTest();
                        mtuTestVpnConnector.KillOpenVpn();
                    }
                }
                else
                {
                    // Reached when the test failed before a connector was created. The status is
                    // reset only if it is still OptimizeMtu, for example because
                    // StopOptimizeMtuTest already reset it.
                    lock (_stateSyncLock)
                    {
                        if (CurrentState.Status == ConnectionStatus.OptimizeMtu)
                        {
                            CurrentState = ConnectionState.Disconnected;
                        }
                    }
                }
            }

            MtuOptimizationTestFailed?.Invoke();
            return false;
        }

        /// <summary>
        /// Only acts while the status is OptimizeMtu. It sets Disconnected first, cancels the
        /// running test if there is one, and always releases the wait in OptimizeMtuAsync, which
        /// then reports failure unless a result was already stored.
        /// </summary>
        public void StopOptimizeMtuTest()
        {
            lock (_stateSyncLock)
            {
                if (CurrentState.Status != ConnectionStatus.OptimizeMtu)
                {
                    return;
                }

                CurrentState = ConnectionState.Disconnected;
            }

            try
            {
                var mtuTestVpnConnector = _mtuTestVpnConnector;
                if (mtuTestVpnConnector != null)
                {
                    // Cancel the test
                    Logger.Log(AlertLevels.Info, $"Stopping MTU-optimization test.");
                    mtuTestVpnConnector.CancelOptimizeMtuTest();
                }
            }
            finally
            {
                _mtuTestSyncResetEvent.Set();
            }
        }

        private void OnMtuTestComplete(object sender, GetOptimizedMtuCompletedEventArgs mtuCompletedArgs)
        {
            // Null event arguments leave the result null, which OptimizeMtuAsync treats as a
            // failed test.
            _mtuOptimizationResult = mtuCompletedArgs?.OptimizedMtu;
            sender = _mtuTestSyncResetEvent.Set();
        }

        private void OnMtuTestError(object sender, EventArgs __)
        {
            sender = _mtuTestSyncResetEvent.Set();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The first call disposes the current connection through the setter, disposes the connect
        /// and disconnect signals, and detaches from the self-monitor before disposing it. Later
        /// calls return immediately.
        /// </summary>
        public void Dispose()
        {
            lock (_stateSyncLock)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
            }

            CurrentConnection = null;

            _connectSyncResetEvent.Dispose();
            _disconnectSyncResetEvent.Dispose();

            ConnectionSelfMonitor.PublicIpAddressUpdated -= OnPublicIpChanged;
            ConnectionSelfMonitor.CountryCodeUpdated -= OnCountryCodeChanged;

            ConnectionSelfMonitor.Dispose();
        }

        #endregion
    }
}
