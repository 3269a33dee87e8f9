/*
 * Drives one VPN connection through its whole life. Connect picks a server, the fastest one when
 * no server is given or quick-connect is on, builds a connector for the protocol and starts it.
 * Connector events then move the object forward: on Connected, VerifyConnectionSelf checks the
 * tunnel with the service API before HandleConnectionSucceeded publishes Connected and starts
 * network and power monitoring. Endings go through HandleConnectionFailed for attempts that did
 * not succeed or HandleConnectionEnded for established ones; each runs once behind
 * HasEndedConnection, records analytics and then disposes the connector. ResultMessage only moves
 * forward and is mirrored, with DebugMessage and timestamps, into IPersistentConnectionState. An
 * instance serves one attempt: a second Connect, or a restore on a used object, returns false.
 */
using Catel.IoC;
using WelleRo.TeltaLix.Enums;
using WelleRo.Networking;
using WelleRo.Threading;
using WelleRo.Utilities;
using WelleRo.Utilities.Exceptions;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.PInvoke.Enums;
using CybeDex.Structs;
using Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using QuaveVia.Classes;
using QuaveVia.Interfaces;
using QuaveVia.Properties;
using CalroNor;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Three locks are used. _stateMachineLockObject guards the one-way flags and ResultMessage,
    /// _stateSyncLock guards the current/previous state pair, and throughputMonitoringLock guards
    /// starting and stopping the monitors.
    /// </summary>
    public class Connection : IConnection, IDisposable
    {
        #region Private Methods

        /// <summary>
        /// Held only while _previousState and _currentState are swapped and the event args are
        /// built, so subscribers always see a matching pair.
        /// </summary>
        private readonly object _stateSyncLock = new object();
        /// <summary>
        /// Serialises HasStartedConnecting, HasSuccessfullyConnected, HasEndedConnection and
        /// ResultMessage changes, which makes each one-way transition happen at most once even when
        /// connector events race with Connect or Disconnect.
        /// </summary>
        private readonly object _stateMachineLockObject = new object();
        private FenlatecConnectCause _cause;
        private ConnectionState _currentState;
        private ConnectionState _previousState;
        private string _debugMessage;
        /// <summary>
        /// DateTime.MinValue means "not yet set" for all five timestamps. ConnectingStart is set by
        /// Connect. ConnectingEnded is set when the tunnel is validated or restored. ConnectedEnded
        /// is only ever filled by HandleTimesForConnectionEnded.
        /// </summary>
        private DateTime ConnectingStart { get; set; } = DateTime.MinValue;
        private DateTime ConnectingEnded { get; set; } = DateTime.MinValue;
        private DateTime ConnectedEnded { get; set; } = DateTime.MinValue;
        private DateTime UserApparentDisconnectingStart { get; set; } = DateTime.MinValue;
        private DateTime UserApparentDisconnectingEnd { get; set; } = DateTime.MinValue;
        private INetworkStateMonitor _networkStateMonitor;
        private IPowerStatusMonitor _powerStatusMonitor;
        private readonly object throughputMonitoringLock = new object();
        /// <summary>
        /// Used both as the network monitor's polling period and, times 1.2, as the half-width of
        /// the window FindRealTerminationReason searches for power and network events.
        /// </summary>
        private readonly TimeSpan pollingInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// These services are fetched through this.Resolve on every read instead of being stored,
        /// so each access goes back to the service locator.
        /// </summary>
        private ILogger Logger => this.Resolve<ILogger>();
        private IServicePropertiesManager ServicePropertiesManager => this.Resolve<IServicePropertiesManager>();
        private IAuthManager AuthManager => this.Resolve<IAuthManager>();
        private IConnectionLog ConnectionLog => this.Resolve<IConnectionLog>();
        private IFenlatecConnectionManager ConnectionManager => this.Resolve<IFenlatecConnectionManager>();
        private IVpnConnectorFactory ConnectorFactory => this.Resolve<IVpnConnectorFactory>();
        private IPersistentConnectionState PersistentState => this.Resolve<IPersistentConnectionState>();
        /// <summary>
        /// Null until Connect or RestoreIfExisingConnectionExists creates it. DisposeConnector
        /// disposes it but does not clear the reference, so later reads such as DebugMessage and
        /// Port still reach the disposed object.
        /// </summary>
        private IVpnConnector Connector { get; set; }

        /// <summary>
        /// An id for this instance of a connection.
        /// </summary>
        public int ConnectionId { get; }

        /// <summary>
        /// The set <see cref="ConnectionError"/> for the connection. This is a readonly
        /// property and should only be set internally.
        /// </summary>
        public ConnectionError ConnectionError { get; private set; }

        /// <summary>
        /// True if the server object passed to <see cref="Connect"/> was null or
        /// <see cref="IServicePropertiesManager.GetProperty"/> returned a QuickConnect property that was true.
        /// </summary>
        private bool FastestServerUsed { get; set; }
        /// <summary>
        /// Holds the port and transport settings used for this attempt. It is null until Connect
        /// looks it up or creates a default, and HandleConnectionSucceeded checks for null before
        /// reading the selected port.
        /// </summary>
        private VpnConnectionConfig ConnectionConfig { get; set; }

        /// <summary>
        /// The most recent snapshot, if any, of network throughput information.
        /// </summary>
        private BandwidthSnapshot Throughput
        {
            get
            {
                // Uses the MaxAmongMonitoredInterfaces aggregate, the highest rates among the
                // monitored interfaces. There is no snapshot when monitoring was never started.
                var networkMonitoringInterfaceInformation = this._networkStateMonitor?.InterfaceInformationAggregates[AggregationMethod.MaxAmongMonitoredInterfaces];
                if (networkMonitoringInterfaceInformation == null)
                    return null;

                return new BandwidthSnapshot
                {
                    DownstreamBytesPerSecond = networkMonitoringInterfaceInformation.MaxBytesRecievedPerSecond,
                    UpstreamBytesPerSecond = networkMonitoringInterfaceInformation.MaxBytesSentPerSecond
                };
            }
        }

        /// <summary>
        /// When neither timestamp is set, both are MinValue and this gives TimeSpan.Zero.
        /// </summary>
        private TimeSpan TimeToConnect => this.ConnectingEnded - this.ConnectingStart;
        /// <summary>
        /// Set only by a user-initiated Disconnect. Connect and VerifyConnectionSelf poll it
        /// between slow steps and abandon the attempt through HandleConnectionFailed.
        /// </summary>
        private bool Cancelled { get; set; }
        /// <summary>
        /// The time the user saw between the UI showing Disconnecting and showing Disconnected.
        /// Example: start at t=5 s and end at t=7 s gives 2 s.
        /// </summary>
        private TimeSpan? UserApparentTimeToDisconnect
        {
            get
            {
                // Both ends must be recorded, and the end must not come before ConnectingStart. A
                // Disconnected notice left over from an earlier connection therefore yields null
                // instead of a negative span.
                if (this.UserApparentDisconnectingStart != DateTime.MinValue &&
                    this.UserApparentDisconnectingEnd != DateTime.MinValue &&
                    this.ConnectingStart <= this.UserApparentDisconnectingEnd) /* When cancelling connection */
                    return this.UserApparentDisconnectingEnd - this.UserApparentDisconnectingStart;

                return null;
            }
        }


        #endregion


        /// <summary>
        /// Both states start as Disconnected/Uninitialized, so the first UpdateStateTo call reports
        /// a valid previous state instead of null.
        /// </summary>
        private Connection() {
            _currentState = new ConnectionState(ConnectionStatus.Disconnected, ConnectionSubStatus.Uninitialized);
            _previousState = new ConnectionState(ConnectionStatus.Disconnected, ConnectionSubStatus.Uninitialized);
        }


        /// <summary>
        /// The server may be null here. Connect then chooses the fastest one.
        /// </summary>
        public Connection(IVpnServer server, Protocol protocol, int connectionId, FenlatecConnectCause cause) : this()
        {
            Server = server;
            Protocol = protocol;
            ConnectionId = connectionId;
            // Example: a DistributionIdentifier of 7 gives the Tag "w7", which FormattedTag turns
            // into "|w7".
            Tag = "w" + this.Resolve<IServiceSettings>().DistributionIdentifier;
            // Listens for published UI state so ConnectionStatusUIUpdateSent can time the
            // disconnect the user sees. Dispose removes this subscription, and so does the handler
            // itself once Disconnected arrives.
            this.Resolve<IVelneLorManager>().ConnectionInformationPublished += ConnectionStatusUIUpdateSent;
            // Goes through the Cause setter, which writes to the persistent state only when the
            // value differs from the default.
            Cause = cause;
            SetResultMessage(ConnectionAnalyticsResults.Preconnection);

            Logger.Log($"Connection {ConnectionId} instantiated.");
        }


        /// <summary>
        /// Returns true once the connector has started connecting, not once the tunnel is up.
        /// Connected is reported later through Connector_StateChanging and VerifyConnectionSelf.
        /// Note that the caller's NetworkCredential object has its UserName changed in place.
        /// </summary>
        public bool Connect(System.Net.NetworkCredential credentials, IPAddress alternateDnsPrimary, IPAddress alternateDnsSecondary, bool? automaticPortSelection = null)
        {
            using (Logger.LogicalScope())
            {
                // The check and the set happen under the lock, so two concurrent Connect calls
                // cannot both pass. The loser logs and returns false without changing any state.
                lock (_stateMachineLockObject)
                {
                    if (HasStartedConnecting)
                    {
                        Logger.Log(AlertLevels.Information, $"Connection {ConnectionId}: Attempting to start connection in connection that has already started requesting. Failing attempt.");
                        return false;
                    }
                    HasStartedConnecting = true;
                }

                // Clears leftover persisted state before the first update. Next the username gets
                // FormattedTag appended, for example "user" becomes "user|w7". The error code
                // starts at the sentinel so the finally block can tell that the connector never
                // returned a code.
                PersistentState.Reset();

                SetResultMessage(ConnectionAnalyticsResults.Connecting);

                /*
                 * Set the username including the "W" distribution identifier.
                 */
                credentials.UserName += FormattedTag;

                /*
                 * Give a default error so we can tell if the connection failed
                 * in the finally block due to an unhandled exception. 
                 */
                var error = ErrorCode.EndOfEnumValueSentinel;

                // Set before the first cancellation check, so even an attempt cancelled at once
                // has a start time for the duration arithmetic.
                ConnectingStart = DateTime.Now;

                /* If we're canceled, exit. */
                if (Cancelled)
                {
                    HandleConnectionFailed();
                    return false;
                }

                // Every early return inside this try still runs the finally below. There, the
                // failure path is re-entered, which does nothing if already handled, and the state
                // is persisted.
                try
                {
                    /*
                     * Previously, when nearby servers are enabled is controlled by name of the selected server (Machine-generated),
                     * this name is posted to service to connect to nearby servers. Since the ViewModel-changes
                     * nearby server name is no longer generated. So now service checks Server is null and decides to make the region wise server as connection server
                     * this will also support VPN screen to adopt nearby servers through UI "QuickConnect" property 
                     */
                    var serviceProp = ServiceLocator.Default.ResolveType<IServicePropertiesManager>();
                    // Read through the service locator directly and cast to bool. The same
                    // property object is passed into FilterServersListByRegionWise.
                    var statusQuickconnect = serviceProp.GetProperty("QuickConnectEnabled");
                    // A null Server or an enabled quick-connect both mean automatic selection. An
                    // explicitly chosen server is replaced by the fastest one whenever
                    // quick-connect is on.
                    if (Server == null || (bool)statusQuickconnect)
                    {
                        // Reported later to analytics as the automatic-selection flag for both the
                        // started and ended events.
                        FastestServerUsed = true;

                        // Hubs are required for the calculation. Servers may still be null and are
                        // passed on as they are.
                        if (AuthManager?.AccountSettingsBag?.ServerHubs == null)
                        {
                            HandleConnectionError("Fastest Server could not be calculated. Account settings bag or list of server hubs is null.");
                            return false;
                        }

                        // ToList gives local copies, so filtering does not touch the account bag's
                        // own collections.
                        IList<IVpnServer> servers = AuthManager.AccountSettingsBag.Servers?.ToList<IVpnServer>();
                        IList<IVpnServer> serverHubs = AuthManager.AccountSettingsBag.ServerHubs.ToList<IVpnServer>();

                        IVpnServer fastestServer;
                        try
                        {
                            // Region filtering happens only when quick-connect is on. The filtered
                            // list then feeds CalculateFastestServer.
                            servers = this.FilterServersListByRegionWise(serviceProp, statusQuickconnect, servers);

                            /*
                             * If Region Value is not NULL or Any, then filter all the server list that match with the region string provided.
                             */
                            fastestServer = this.CalculateFastestServer(servers, serverHubs, Protocol);
                        }
                        catch (Exception exception)
                        {
                            // The analytics result is advanced to the calculation failure before
                            // the error path runs, so that recorded events carry it.
                            SetResultMessage(ConnectionAnalyticsResults.FastestServerCalculationFailed);
                            HandleConnectionError(
                                debugMessage: "Exception thrown while attempting to find fastest server",
                                code: (int)OpenVpnErrorCode.FASTEST_SERVER_CALCULATION_FAILED,
                                status: ConnectionStatus.Connecting,
                                error: exception);
                            return false;
                        }

                        // The calculation may return early, possibly with null, when cancelled.
                        // This check stops before that result is used.
                        if (Cancelled)
                        {
                            HandleConnectionFailed();
                            return false;
                        }

                        // Stores the chosen server as a service property and then on this
                        // connection, so later config lookups, logs and verification use it.
                        ServicePropertiesManager.SetProperty("VpnServer", fastestServer);
                        Server = fastestServer;

                        // Persisted while Connector is still null. ConnectingEnded is MinValue at
                        // this point.
                        PersistentState.Update(this, Connector, ConnectingStart, ConnectingEnded);
                    }

                    // Covers both the automatic and the explicit server branches before any config
                    // work starts.
                    if (Cancelled)
                    {
                        HandleConnectionFailed();
                        return false;
                    }

                    // Moves the result to FastestServerCalculated only when the server has an IP
                    // for this protocol. This runs for explicitly chosen servers as well.
                    if (!string.IsNullOrEmpty(Server.GetIpFor(Protocol)))
                        SetResultMessage(ConnectionAnalyticsResults.FastestServerCalculated);
                    // The config is looked up by protocol and the server's Fqdn, and may be null
                    // when no stored config exists.
                    ConnectionConfig = ServicePropertiesManager.GetConfig(Protocol,
                        Server.Fqdn);

                    // An explicit automaticPortSelection argument overrides the stored setting.
                    // When no config was found, the default config built below keeps its own
                    // value.
                    if (automaticPortSelection.HasValue && ConnectionConfig != null)
                        ConnectionConfig.PortsAndTransportProtocolConfig.AutomaticPortSelection = automaticPortSelection.Value;

                    // Falls back to a blank config. Only the realm is copied from the account
                    // settings.
                    if (ConnectionConfig == null)
                    {
                        ConnectionConfig = new VpnConnectionConfig();
                        ConnectionConfig.Realm = AuthManager.AccountSettingsBag.Realm;
                    }

                    // Logged before the manager state check, so a request can appear in the log
                    // even when the attempt is refused just after.
                    ConnectionLog.Add(ConnectionLogEvent.ConnectionRequestSent, $"{Server.Fqdn}, {Protocol}");

                    var connectionState = ConnectionManager.CurrentState.Status;
                    // Only a manager in the Connecting state (which its Connect sets) may start a
                    // tunnel; any other state fails this attempt.
                    if (connectionState != ConnectionStatus.Connecting)
                    {
                        HandleConnectionError($"Connect called while connection state is {connectionState} rather than connecting.");
                        return false;
                    }

                    // The username logged here already carries the tag.
                    Logger.Log($"Connection {ConnectionId}: Connecting to '{Server.GetFqdnFor(Protocol)}' at {Server.GetIpFor(Protocol)} usr: {credentials.UserName} protocol: {Protocol.ToFriendlyString()}");

                    /* Force the OpenVPN location for openvpn.exe. */
                    Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    /*
                     * Setup a new connector.                    
                     */
                    ConnectionError = null;
                    // Returns null only when the factory rejects the protocol with
                    // NotSupportedException. Any other factory exception reaches the outer catch.
                    var connector = SetupConnector(Protocol);
                    if (connector == null)
                    {
                        HandleConnectionError($"Attempted to connect with unsupported protocol {Protocol}.");
                        return false;
                    }

                    // DNS overrides are applied to the connector before Connect is called on it.
                    // Null addresses are passed through unchanged.
                    this.Connector = connector;
                    this.Connector.DnsIpAddress = alternateDnsPrimary;
                    this.Connector.DnsIpAddressAlt = alternateDnsSecondary;
                    PersistentState.Update(this, Connector, ConnectingStart, ConnectingEnded); /* Persist the connector early */

                    /*
                     * If we've been cancelled during the bit of work above,
                     * abort the connection.
                     */
                    if (Cancelled)
                    {
                        HandleConnectionFailed();
                        return false;
                    }

                    // Kill-switch changes are wrapped together with the connector call, so the
                    // catch below can undo the LAN block if starting the connector throws.
                    IKillSwitchManager kill_switch_manager = this.Resolve<IKillSwitchManager>();
                    try
                    {
                        /*
                         * Drop the slightly slower kill switch for LAN 
                         * before RAS has enabled network connectivity.
                         */
                        if (Protocol == Protocol.PPTP && this.Resolve<IServiceSettings>().KillLanTrafficEnabled)
                            kill_switch_manager.ManageLanTraffic(true);
                        /*
                         * Have to disable the kill switch before the wireguard
                         * adapter gets set up. The wireguard kill switch implementation
                         * depends on disabling and enabling to pick up new local IP settings.
                         */
                        if (Protocol == Protocol.WireGuard)
                            kill_switch_manager.Disable();

                        // The connector's int result is cast straight to ErrorCode. Anything other
                        // than Success counts as failure in the finally and in the checks that
                        // follow.
                        error = (ErrorCode)Connector.Connect(Server, ConnectionConfig, credentials);
                    }
                    catch (Exception e)
                    {
                        // Undoes the LAN block set above under the same protocol and setting test,
                        // so a failed start does not leave LAN traffic blocked.
                        if (Protocol == Protocol.PPTP && this.Resolve<IServiceSettings>().KillLanTrafficEnabled)
                            kill_switch_manager.ManageLanTraffic(false);

                        // An exception during cancellation is treated as the expected result of
                        // cancelling, and no error message is set.
                        if (Cancelled)
                        {
                            Logger.Log($"Connection {ConnectionId}: Original connect thread canceled!");
                            HandleConnectionFailed();
                        }
                        else
                            HandleConnectionError("Exception while trying to begin connecting with a connector", e);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Catches anything thrown outside the connector call, including the
                    // fastest-server and config steps.
                    HandleConnectionError("Unknown Error while trying to start a connection", e);
                    return false;
                }
                finally
                {
                    // Also runs after the early returns above, where error is still the sentinel.
                    // HandleConnectionFailed returns at once if the attempt has already ended.
                    if (error != ErrorCode.Success)
                    {
                        Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}:Connect():finaly(): Calling HandleConnectionFailed()");
                        HandleConnectionFailed();
                    }
                    // Persists again so the connector's tunnel details are saved whether the start
                    // succeeded or not.
                    PersistentState.Update(this, Connector, ConnectingStart, ConnectingEnded); /* Persist the new tunnel name */
                }

                // Runs only when the try did not return. By then the finally has already failed
                // the attempt, so the HandleConnectionError calls below mainly record the debug
                // message and the log entry; their own failure call returns early.
                if (error != ErrorCode.Success)
                {
                    // The sentinel means no code ever came back from the connector, so no specific
                    // error can be named.
                    if (error == ErrorCode.EndOfEnumValueSentinel)
                    {
                        Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}:Connect(): Final failure check: Calling HandleConnectionError() for unknown error");
                        HandleConnectionError("Unknown error when beginning connection.");
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}:Connect(): Final failure check: Calling HandleConnectionError() known error: {error}");
                        HandleConnectionError($"Unable to begin connecting because connector returned {error}.");
                    }
                    return false;
                }
                else if (Cancelled)
                {
                    // Cancellation that arrives after the connector has started successfully still
                    // tears the attempt down.
                    Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}:Connect(): Calling HandleConnectionFailed() as Canceled after all");
                    HandleConnectionFailed();
                    return false;
                }

                // The tunnel is not yet verified here. Success is signalled later by the
                // connector's state events.
                Logger.Log($"Connection {ConnectionId}: Original connect thread done!");
                return true;
            }
        }

        /// <summary>
        /// Returns the list unchanged unless quick-connect is on and a specific region is set.
        /// Example: with Region "EU", only servers whose Region is exactly "EU" are kept. An empty
        /// value or "Any" keeps them all.
        /// </summary>
        private IList<IVpnServer> FilterServersListByRegionWise(IServicePropertiesManager properties, object statusQuickconnect, IList<IVpnServer> servers)
        {
            if (properties != null && (bool)statusQuickconnect)
            {
                // A missing Region property gives null through the null-conditional, which counts
                // as no filter.
                string region = properties.GetProperty("Region")?.ToString();
                if (!string.IsNullOrEmpty(region) && region != "Any")
                {
                    // A region with no matching servers leaves an empty list.
                    // CalculateFastestServer must then handle that.
                    servers = servers.Where(s => s.Region == region).ToList();
                }

                Logger.Log("Region and Servers Count " + region + ":" + servers.Count());
            }

            return servers;
        }

        /// <summary>
        /// Any failure to read or cast the "VPNTest" property is logged and treated as false, so
        /// connector creation is not blocked.
        /// </summary>
        private bool IsAppInApiTestMode()
        {
            try
            {
                return (bool)this.Resolve<IServicePropertiesManager>().GetProperty("VPNTest");
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"AN error occured while checking if the app is in API test mode: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Creates the connector and subscribes the eight event handlers that DisposeConnector
        /// removes. A protocol the factory does not support gives null.
        /// </summary>
        private IVpnConnector SetupConnector(Protocol protocol)
        {
            // The test-mode flag selects which connector the factory builds.
            var apiModeEnabled = IsAppInApiTestMode();
            IVpnConnector connector = null;

            try
            {
                connector = ConnectorFactory.GetVPNConnector(protocol, apiModeEnabled);
            }
            catch (NotSupportedException)
            {
                return null;
            }

            connector.ConnectionError += Connector_ConnectionError;
            connector.DesyncDetected += Connector_DesyncDetected;
            connector.FirstPacketSent += Connector_FirstPacketSent;
            connector.FirstReplyRecieved += Connector_FirstReplyRecieved;
            connector.HandshakeSucceeded += Connector_HandshakeSucceeded;
            connector.TunnelSetupStarted += Connector_TunnelSetupStarted;
            connector.StateChanging += Connector_StateChanging;
            connector.ExceptionThrown += Connector_ExceptionThrown;

            return connector;
        }

        /// <summary>
        /// Drops Failover and Plus servers, keeps only the hubs that share a basename with a
        /// remaining server, and asks the calculator for the best one. A null result falls back to
        /// the lowest Rank.
        /// </summary>
        private IVpnServer CalculateFastestServer(IList<IVpnServer> servers, IList<IVpnServer> hubs, Protocol protocol)
        {
            // A null server list stays null, and GetAvailableHubs then returns null as well.
            var serversToUse = GetAvailableServers(servers);
            var hubsToUse = GetAvailableHubs(hubs, serversToUse);

            // Cancellation here returns null, which Connect catches through its own Cancelled
            // check.
            if (this.Cancelled)
                return null;

            // Both lists come from ToList, so the as-casts yield the lists themselves, or null
            // when the input was null.
            var bestTestResult = this.Resolve<IFastestServerCalculator>()
                .GetFastestServer(hubsToUse as List<IVpnServer>, serversToUse as List<IVpnServer>, this.ConnectionId, this.Protocol);

            // When cancelled during the calculation the result is returned as it is, even if null,
            // and Connect's next check abandons the attempt.
            if (this.Cancelled)
                return bestTestResult;

            if(bestTestResult is null)
            {
                Logger.Log(AlertLevels.Warning, $"Connection {this.ConnectionId}: Fastest Server calculation returned null. Falling back to closest server.");
                // OrderBy(...).First() throws on an empty list. Connect's catch then reports
                // FASTEST_SERVER_CALCULATION_FAILED.
                bestTestResult = serversToUse.OrderBy(server => server.Rank).First();
            }

            return bestTestResult;
        }


        /// <summary>
        /// ServerType is a string, so it is compared with the enum descriptions of Failover and
        /// Plus. A server matching either is excluded.
        /// </summary>
        private IList<IVpnServer> GetAvailableServers(IList<IVpnServer> servers)
        {
            if (servers == null)
                return null;
            return servers.Where(s => 
                s.ServerType != EnumUtilities.GetEnumDescription(ServerType.Failover) &&
                s.ServerType != EnumUtilities.GetEnumDescription(ServerType.Plus)).ToList();
        }

        /// <summary>
        /// Keeps hubs whose Basename appears among the available servers. Example: servers with
        /// basenames A and B keep hubs A and B and drop hub C.
        /// </summary>
        private IList<IVpnServer> GetAvailableHubs(IList<IVpnServer> hubs, IList<IVpnServer> availableServers)
        {
            if (hubs == null || availableServers == null)
                return null;

            // Distinct removes repeats, so a basename shared by many servers is only checked once
            // per hub.
            var serverBaseNames = availableServers.Select(server => server.Basename).Distinct().ToList();

            var available = hubs
                .Select(v => v)
                .Where(hub =>
                    serverBaseNames.Any(basename => hub.Basename == basename));

            return available.ToList();
        }



        /// <summary>
        /// The four progress handlers below only log and raise ResultMessage. Since
        /// SetResultMessage never lowers the value, a late event cannot move the result backwards.
        /// </summary>
        private void Connector_FirstPacketSent()
        {
            Logger.Log($"Connection {ConnectionId}: Connector reported First packet has been sent.");
            SetResultMessage(ConnectionAnalyticsResults.ConnectionRequestSent);
        }

        /// <summary>
        /// Uses the same result as the first packet. A reply adds a log line but no new analytics
        /// stage.
        /// </summary>
        private void Connector_FirstReplyRecieved()
        {
            Logger.Log($"Connection {ConnectionId}: Connector reported a reply has been recieved from the server.");
            SetResultMessage(ConnectionAnalyticsResults.ConnectionRequestSent);
        }

        private void Connector_HandshakeSucceeded()
        {
            Logger.Log($"Connection {ConnectionId}: Connector reported the handshake has succeeded.");
            SetResultMessage(ConnectionAnalyticsResults.ConnectionRequestAccepted);
        }

        private void Connector_TunnelSetupStarted()
        {
            Logger.Log($"Connection {ConnectionId}: Connector reported the tunnel setup has started.");
            SetResultMessage(ConnectionAnalyticsResults.SettingUpTunnel);
        }

        /// <summary>
        /// Swaps current and previous, then raises StateUpdated outside the lock. An exception from
        /// a subscriber is logged and does not break the caller's state handling.
        /// </summary>
        private void UpdateStateTo(ConnectionState newState)
        {
            Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}:{nameof(UpdateStateTo)}:: _currentState:{_currentState}, newState:{newState}");

            ConnectionStateEventArgs updateArgs;
            lock (_stateSyncLock)
            {
                _previousState = _currentState;
                _currentState = newState;

                updateArgs = new ConnectionStateEventArgs(this, _currentState, _previousState);
            }

            // Because of this catch, a subscriber exception cannot stop the teardown code that
            // called UpdateStateTo.
            try
            {
                StateUpdated?.Invoke(updateArgs);
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Warning, $"Subscriber threw unexpected error while receiving connection-state update: {e}");
            }
        }

        /// <summary>
        /// Checks the tunnel with the connection/self API up to twice. It succeeds only when the
        /// response says connected and names the site that is the first dot-separated label of
        /// Server.Fqdn. On success it records the public IP and calls HandleConnectionSucceeded.
        /// Otherwise it reports VERIFICATION_FAILED with the last reason.
        /// </summary>
        private async Task<bool> VerifyConnectionSelf()
        {
            using (Logger.LogicalScope())
            {
                /*
                * The kill switch must be released to allow network comms to
                * the connection self api.
                */
                var kill_switch_manager = this.Resolve<IKillSwitchManager>();
                // Disabled before the cancellation check, so it stays released even when
                // cancellation returns early here.
                kill_switch_manager.Disable();

                if (this.Cancelled)
                {
                    HandleConnectionFailed();
                    return false;
                }

                /*
                 * Check to verify the tunnel with the API.
                 */
                string debugMessage = "Connection failed due to API check fail.";
                // Two attempts: attempt 0 and attempt 1. Any failure on attempt 0, whether a
                // throw, an empty body, a parse error or a wrong site, moves on to attempt 1 with
                // no delay.
                const int maxAttempts = 2;
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    if (this.Cancelled)
                    {
                        HandleConnectionFailed();
                        return false;
                    }

                    string response;

                    try
                    {
                        Logger.Log($"Connection {ConnectionId}: Verifying tunnel via {nameof(IServiceApiCaller.CallConnectionSelfApi)} : Attempt {attempt}");

                        // ConfigureAwait(false) lets the rest of the method continue off the
                        // caller's context. RestoreIfExisingConnectionExists blocks on this task
                        // with .Result.
                        response = await this.Resolve<IServiceApiCaller>().CallConnectionSelfApi().ConfigureAwait(false);
                    }
                    catch (WebException webEx)
                    {
                        // A WebException keeps only its Status in the debug message. Other
                        // exceptions get the full formatted text below.
                        Logger.Log($"Connection {ConnectionId}: Attempt {attempt} to reach connection/self API threw an {webEx.GetType()}: {webEx}");
                        debugMessage = $"Contacting API for verification failed: {webEx.Status}";
                        response = null;
                    }
                    catch (Exception e)
                    {
                        Logger.Log(AlertLevels.Warning, $"Connection {ConnectionId}: Attempt {attempt} to reach connection/self API threw a {e.GetType()}: {e}");
                        debugMessage = FormatDebugMessage("Exception while contacting API for connection verification", e);
                        response = null;
                    }

                    if (this.Cancelled)
                    {
                        HandleConnectionFailed();
                        return false;
                    }

                    // A null response means the call threw. The loop then goes straight to the
                    // next attempt with the debugMessage from the catch.
                    if (response != null) 
                    {
                        Logger.Log($"Connection {ConnectionId}: A response has been recieved from the connection/self API on attempt {attempt}");

                        // On the first attempt, ConnectionResultConfirmed waits until the body is
                        // parsed and shows connected. On the second attempt any response advances
                        // it.
                        if (attempt == 0)
                        { 
                            Logger.Log(AlertLevels.Information, $"Deferring '{ConnectionAnalyticsResults.ConnectionResultConfirmed}'");
                        }
                        else
                        {
                            SetResultMessage(ConnectionAnalyticsResults.ConnectionResultConfirmed);
                        }

                        // A blank body skips parsing and sets the "empty" reason below, then the
                        // loop moves on.
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            try
                            {
                                // A missing "connected" or "site" key throws, which the catch
                                // turns into a parse-failure reason, and the loop continues.
                                var responseObj = JObject.Parse(response.Trim());
                                var connected = responseObj["connected"].Value<bool>();
                                var reportedSite = responseObj["site"].Value<string>();
                                // Example: a Fqdn of "s1.a.b" expects the site "s1".
                                var expectedSite = this.Server.Fqdn.Split('.').First();

                                /* Store the result message */

                                if (attempt == 0)
                                {
                                    // Completes the deferred step for attempt 0. On attempt 1 the
                                    // result was already set above.
                                    if (connected)
                                    {
                                        SetResultMessage(ConnectionAnalyticsResults.ConnectionResultConfirmed);
                                        Logger.Log($"Advanced result message to '{ConnectionAnalyticsResults.ConnectionResultConfirmed}' after deferral");
                                    }
                                    else
                                    {
                                        Logger.Log(AlertLevels.Information, $"Unexpected API response. Skipping '{ConnectionAnalyticsResults.ConnectionResultConfirmed}' for now");
                                    }
                                }

                                // Both conditions must hold. Connected with the wrong site is
                                // treated like a failure and retried.
                                if (connected && reportedSite == expectedSite)
                                {
                                    Logger.Log($"Connection {ConnectionId}: On attempt {attempt}," +
                                               " the connection/self API response has been validated as consistent with this connection");
                                    this.SetResultMessage(ConnectionAnalyticsResults.ValidatedConnection);
                                    // Marks the end of connecting. HandleConnectionSucceeded sets
                                    // it again to its own now.
                                    ConnectingEnded = DateTime.Now;

                                    var connectionIp = responseObj["ip"]?.Value<string>();
                                    IPAddress verifiedIp = IPAddress.Any;
                                    // A missing or unparsable "ip" leaves PublicIP at its previous
                                    // value, IPAddress.Any by default.
                                    if (IPAddress.TryParse(connectionIp, out verifiedIp))
                                        this.PublicIP = verifiedIp;

                                    HandleConnectionSucceeded();
                                    return true;
                                }

                                Logger.Log($"Connection {ConnectionId}: Attempt {attempt} recieved a connection/self response that was unexpected." +
                                           $" Connected {connected}; Site: {reportedSite}; Expected Site: {expectedSite}");
                                // Example: "Connected: Yes, Expecting: s1, Found: s2". This
                                // becomes the final reason if attempt 1 fails too.
                                debugMessage = "Connected: " + (connected ? "Yes" : "No") + ", Expecting: " + expectedSite + ", Found: " + reportedSite;
                                continue;
                            }
                            catch (Exception ex)
                            {
                                debugMessage = FormatDebugMessage("Connection verification failed while parsing API response", ex);
                                Logger.Log(AlertLevels.Information, $"Connection {ConnectionId} verification attempt {attempt}: {debugMessage}");
                                continue;
                            }
                        }
                        // Reached only for a non-null but blank response. The loop then continues
                        // with this reason.
                        Logger.Log($"Connection {ConnectionId}: The response from the connection/self API on attempt {attempt} is empty");
                        debugMessage = $"API response was unexpectedly empty";
                    }
                }

                // The status is Connecting because the tunnel was never validated. ResultMessage
                // is below ValidatedConnection, so HandleConnectionError goes to
                // HandleConnectionFailed.
                HandleConnectionError(debugMessage, (int)OpenVpnErrorCode.VERIFICATION_FAILED, ConnectionStatus.Connecting);
                return false;
            }
        }



        #region IConnection

        /// <summary>
        /// Fired when this connection errors.
        /// </summary>
        public event EventHandler<ConnectionErrorEventArgs> ConnectionErrored;

        /// <summary>
        /// Fired when this connection detects an issue with desync correction.
        /// </summary>
        public event EventHandler DesyncDetected;

        /// <summary>
        /// Fired when a <see cref="ConnectionState"/> update occurs. Will pass the updated state.
        /// </summary>
        public event Action<ConnectionStateEventArgs> StateUpdated;

        /// <summary>
        /// The velnelor server selected to use to connect.
        /// </summary>
        public IVpnServer Server { get; private set; }

        /// <summary>
        /// The protocol selected to use to connect.
        /// </summary>
        public CybeDex.Enums.Protocol Protocol { get; }

        /// <summary>
        /// The timestamp at which this connection was established, or
        /// <see cref="DateTime.MinValue"/> if it has never connected.
        /// </summary>
        public DateTime ConnectionStart
        {
            // Before success this reports MinValue and not the raw ConnectingEnded, which
            // verification may already have set.
            get
            {
                if (!this.HasSuccessfullyConnected)
                    return DateTime.MinValue;

                return ConnectingEnded;
            }
        }

        /// <summary>
        /// PublicIP on Success.
        /// </summary>
        public IPAddress PublicIP { get; private set; } = IPAddress.Any;

        /// <summary>
        /// A message that can be sent to analytics to describe why a connection has ended.
        /// </summary>
        public ConnectionAnalyticsResults ResultMessage { get; private set; }

        /// <summary>
        /// <para>Get and sets debug messages to allow tracking why a specific <see cref="Connection"/>
        /// object was disconnected.</para>
        /// <para>This is an additional layer on top of the existing Log statements that can be used
        /// to correlate with log information for reporting.</para>
        /// </summary>
        public string DebugMessage
        {
            get
            {
                // A non-blank message from the connector takes priority over the one stored here,
                // so setting DebugMessage does not always change what is read back.
                if (!string.IsNullOrWhiteSpace(this.Connector?.DebugMessage))
                    return this.Connector.DebugMessage;

                return this._debugMessage;

            }
            private set
            {
                this._debugMessage = value;
                // Persists the effective DebugMessage from the getter, which may be the
                // connector's message and not the value just assigned.
                PersistentState.Update(this, Connector, ConnectingStart, ConnectingEnded, ResultMessage.ToString(), DebugMessage);
            }
        }

        /// <summary>
        /// Cause for a current connection
        /// </summary>
        public FenlatecConnectCause Cause
        {
            get
            {
                return _cause;
            }

            set
            {
                // Assigning the same cause again skips the persistent-state write.
                if (value != _cause)
                {
                    _cause = value;
                    PersistentState.Update(this, Connector, ConnectingStart, ConnectingEnded, ResultMessage.ToString(), DebugMessage);
                }
            }
        }

        /// <summary>
        /// True if this connection has been disposed, false otherwise.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// True if a connection attempt has been made at any point by this connection.
        /// </summary>
        public bool HasStartedConnecting { get; private set; }

        /// <summary>
        /// True if a connection has connected at any point, false otherwise.
        /// </summary>
        public bool HasSuccessfullyConnected { get; private set; }

        /// <summary>
        /// True if a connection has disconnected (or failed to connect) at any
        /// point, false otherwise.
        /// </summary>
        public bool HasEndedConnection { get; private set; }

        /// <summary>
        /// "w" followed by the distribution identifier.
        /// This can be used to tag usernames.
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// <para>Tag with everything necessary to tag a username.</para>
        /// <para>The tag is prefixed with "|".</para>
        /// </summary>
        public string FormattedTag => "|" + Tag;
        #endregion

        #region Public Methods

        /// <summary>
        /// Releases the resources held by this connection.
        /// </summary>
        public void Dispose()
        {
            // Runs the managed clean-up path once. Later calls return at the IsDisposed check.
            this.Dispose(true);
        }

        /// <summary>
        /// Sees whether or not there is an existing connection.
        /// </summary>
        public bool CheckForActiveConnection()
        {
            // With no connector, which is the case before Connect or restore, this gives false.
            return Connector?.CheckForActiveConnection() ?? false;
        }

        /// <summary>
        /// Kill OpenVPN process. 
        /// </summary>
        public void VerifyAndForceDisconnected()
        {
            // Does nothing when no connector has been created.
            Connector?.KillOpenVpn();
        }

        /// <summary>
        /// Once we're pretty sure there's another connection possible, stand up
        /// our own wrapper connections so we can interact with it. This currently
        /// presumes there is a connection because we've inducted it from interfaces.
        /// </summary>
        /// <returns>True if connector reports that there is an existing connection, false otherwise.</returns>
        public bool RestoreIfExisingConnectionExists()
        {
            // A restore is allowed only on an unused object. An existing connector means the
            // object was already used.
            if (this.Connector != null)
            {
                Logger.Log(AlertLevels.Warning, $"Connection {this.ConnectionId}: Attempting to restore a connection using a connection object that is has already been used.");
                return false;
            }

            // The connector is built without event subscriptions at first, so events raised while
            // it restores are not handled by this object.
            var apiEnabled = this.IsAppInApiTestMode();
            this.Connector = this.ConnectorFactory.GetVPNConnector(this.Protocol, apiEnabled);

            // When the connector finds nothing to restore, it stays assigned and this returns
            // false without marking the connection ended.
            if (!Connector.RestoreIfConnectionExists(Server))
                return false;

            /* Verify that the existing OpenVPN session is correct by using the API to verify the connection FQDN */
            using (new ScopedSynchronizationContext())
            {
                // Blocks on the verification task inside a ScopedSynchronizationContext scope. A
                // failed verification has already called HandleConnectionError, which tears the
                // connection down.
                if (!VerifyConnectionSelf().Result)
                    return false;
            }

            /* Push notifications on connector to 'this' */
            this.Connector.ConnectionError += Connector_ConnectionError;
            // The handlers are the same set SetupConnector wires. Only after they are attached
            // does this connection react to the restored connector's events.
            this.Connector.DesyncDetected += Connector_DesyncDetected;
            this.Connector.FirstPacketSent += Connector_FirstPacketSent;
            this.Connector.FirstReplyRecieved += Connector_FirstReplyRecieved;
            this.Connector.HandshakeSucceeded += Connector_HandshakeSucceeded;
            this.Connector.TunnelSetupStarted += Connector_TunnelSetupStarted;
            this.Connector.StateChanging += Connector_StateChanging;
            this.Connector.ExceptionThrown += Connector_ExceptionThrown;

            // The RAS connector's own start time replaces ConnectingEnded when known, so
            // ConnectionStart reflects when the existing tunnel came up and not when it was
            // restored. Otherwise the current time is used.
            var rasConnector = this.Connector as RasVPNConnector;
            if (rasConnector != null && rasConnector.ConnectionStart != DateTime.MinValue)
                ConnectingEnded = rasConnector.ConnectionStart;
            else
                ConnectingEnded = DateTime.Now;

            // Passing false skips the tunnel-established log entry and the analytics event that a
            // new tunnel records.
            HandleConnectionSucceeded(false);

            return true;
        }

        /// <summary>
        /// Disconnect a connection.
        /// </summary>
        /// <param name="userInitiated">True if a user explicitly initiated a disconnect.</param>
        public void Disconnect(bool userInitiated)
        {
            // A user disconnect sets the UserCancelled result and the Cancelled flag first, so
            // that Connect or verification running on other threads can abandon the attempt.
            if (userInitiated)
            {
                SetResultMessage(ConnectionAnalyticsResults.UserCancelled);
                DebugMessage = "User cancelled";
                this.Cancelled = true;
            }

            try
            {
                // Errors from the connector or the kill switch are only logged. The finally still
                // ends the connection.
                Connector?.Disconnect(userInitiated);
                /*
                 * Drops the LAN kill switch.
                 */
                if (this.Protocol == Protocol.PPTP && this.Resolve<IServiceSettings>().KillLanTrafficEnabled)
                    this.Resolve<IKillSwitchManager>().ManageLanTraffic(false);
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Information, $"Connection {ConnectionId}::{nameof(Disconnect)}(): Error occured - {e}");
            }
            finally
            {
                // A connection that never connected is reported as failed. A connected one ends,
                // with fromError set to true when the disconnect did not come from the user.
                if (HasSuccessfullyConnected)
                {
                    Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Disconnect)}(): {nameof(HandleConnectionEnded)}({!userInitiated}) after {nameof(Connector)}?.{nameof(Disconnect)}({userInitiated})");
                    HandleConnectionEnded(!userInitiated);
                }
                else
                {
                    Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Disconnect)}(): {nameof(HandleConnectionEnded)}() after {nameof(Connector)}?.{nameof(Disconnect)}({userInitiated})");
                    HandleConnectionFailed();
                }
            }
        }

        /// <summary>
        /// IsDisposed is set only when managed resources are disposed, so a call with false leaves
        /// the object able to be disposed later.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (IsDisposed) { return; }

            Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Dispose)}({disposeManagedResources})");

            if (disposeManagedResources)
            {
                // Monitoring is stopped before the connector and monitors are disposed, so no poll
                // runs against disposed objects.
                StopPeriodicMonitoring();
                DisposeConnector();

                // remove event listeners
                ConnectionErrored = null;
                DesyncDetected = null;

                // Event lists are cleared, but StateUpdated is left in place.
                _networkStateMonitor?.Dispose();
                _powerStatusMonitor?.Dispose();
                // ResolveOrDefault lets Dispose finish even when the manager is no longer
                // registered.
                var vpnManager = this.ResolveOrDefault<IVelneLorManager>();
                if (vpnManager != null)
                    vpnManager.ConnectionInformationPublished -= ConnectionStatusUIUpdateSent;

                IsDisposed = true;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs once per object. A second call logs and returns. The success flag is set under the
        /// lock before any side effects, so two concurrent verifications cannot both publish
        /// Connected.
        /// </summary>
        private void HandleConnectionSucceeded(bool newTunnel = true)
        {
            using (Logger.LogicalScope())
            {
                lock (_stateMachineLockObject)
                {
                    if (HasSuccessfullyConnected)
                    {
                        Logger.Log(AlertLevels.Information, $"Connection {ConnectionId}: {nameof(HandleConnectionSucceeded)}() called more than once on this connection");
                        return; /* Already accounted for */
                    }
                    HasSuccessfullyConnected = true;
                }

                // Overwrites any earlier ConnectingEnded. The restore path's RAS start time is
                // therefore replaced with the current time.
                ConnectingEnded = DateTime.Now;

                // Monitoring starts before Connected is published, so throughput and termination
                // analysis have data from the start of the session.
                StartPeriodicMonitoring();

                UpdateStateTo(ConnectionState.Connected);

                if (newTunnel)
                {
                    // Example: ConnectingStart at t=10 s and ConnectingEnded at t=14.7 s give 4.7
                    // s, logged as "[4s]" after the cast to long.
                    var connectionSeconds = (ConnectingEnded - ConnectingStart).TotalSeconds;

                    ConnectionLog.Add(ConnectionLogEvent.TunnelEstablished,
                        ConnectionConfig != null ?
                              $"{Server.Fqdn}, {Protocol}, Port: {ConnectionConfig?.PortsAndTransportProtocolConfig?.SelectedPort ?? 0} [{(long)connectionSeconds}s]" :
                              $"{Server.Fqdn}, {Protocol} [{(long)connectionSeconds}s]");
                    /* When connection is successful to log Result in Mixpanel dashboard */
                    RecordMixpanelConnectionStarted();
                }
                /* Restore internal state for a new (validated) internal connection */
                PersistentState.Reset();
            }


        }

        /// <summary>
        /// Records the connection-started analytics event. It is called both on success and from
        /// HandleConnectionFailed, with HasSuccessfullyConnected telling the two apart. Failures
        /// are logged and not thrown.
        /// </summary>
        private void RecordMixpanelConnectionStarted()
        {
            try
            {
                // Connector values fall back to this connection's Protocol and port 0 when no
                // connector exists.
                this.Resolve<IVelneLorAnalytics>()
                    .RecordConnectionStarted(
                    Server,
                    Connector?.Protocol ?? Protocol,
                    FastestServerUsed,
                    Cause,
                    Connector?.Port ?? 0,
                    HasSuccessfullyConnected,
                    ResultMessage,
                    DebugMessage,
                    TimeToConnect,
                    Tag);

                // Clears the persisted state once the event is recorded. Skipped when recording
                // throws.
                PersistentState.Reset();
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"Connection {ConnectionId}: Error occurred while recording connection Started Analytics: {ex}");
            }
        }

        /// <summary>
        /// Tears down an attempt that never reached a validated tunnel. It runs once: the flag
        /// under the lock sends later calls from Disconnect, Connect's finally or error handling
        /// straight back.
        /// </summary>
        private void HandleConnectionFailed()
        {
            lock (_stateMachineLockObject)
            {
                if (HasEndedConnection)
                {
                    Logger.Log(AlertLevels.Information, $"Connection {ConnectionId}::HandleConnectionFailed(): connection is already ended or failed");
                    return; /* Already accounted for */
                }
                HasEndedConnection = true;
            }

            // Listeners see Disconnecting first, then Disconnected after the connector is
            // disposed.
            UpdateStateTo(ConnectionState.Disconnecting);
            StopPeriodicMonitoring();

            // Fills any missing timestamps before the analytics event below reads TimeToConnect.
            HandleTimesForConnectionEnded();

            // Stops the connector and drops the PPTP LAN block. Disconnect's finally calls
            // HandleConnectionFailed again, which returns at the HasEndedConnection check.
            Disconnect(false);
            // Recorded before DisposeConnector so the event can still read the connector's
            // protocol, port and debug message.
            RecordMixpanelConnectionStarted();

            /* Cleanup / Dispose of the connector only after recording the reason for disconnection. */
            Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::HandleConnectionFailed(): Calling DisposeConnector()");
            DisposeConnector();

            // Subscribers hear about the error only when one was set, for example by
            // Connector_ConnectionError or by the code-based HandleConnectionError overload.
            if (ConnectionError != null) { ConnectionErrored?.Invoke(this, new ConnectionErrorEventArgs(ConnectionError)); }

            UpdateStateTo(ConnectionState.Disconnected);

            // Leaves no persisted state for this finished attempt.
            PersistentState.Reset();
        }

        /// <summary>
        /// Tears down an established connection once, sharing HasEndedConnection with
        /// HandleConnectionFailed, so only one of the two runs per object. fromError skips the
        /// normal ConnectionEnded log entry and marks the user-visible disconnect time as not
        /// applicable.
        /// </summary>
        private void HandleConnectionEnded(bool fromError = false)
        {
            lock (_stateMachineLockObject)
            {
                if (HasEndedConnection)
                {
                    Logger.Log(AlertLevels.Information, $"Connection {ConnectionId}::HandleConnectionEnded(): connection is already ended or failed");
                    return; /* Already accounted for */
                }
                HasEndedConnection = true;
            }

            // Monitoring stops here, but the monitors are kept, so FindRealTerminationReason and
            // Throughput below can still read their collected data.
            UpdateStateTo(ConnectionState.Disconnecting);
            StopPeriodicMonitoring();

            HandleTimesForConnectionEnded();

            // For the normal case the duration runs from validation (ConnectionStart) to
            // ConnectedEnded. Example: 60 s to 3660 s logs "[3600s]".
            if (!fromError)
            {
                var connectionSeconds = (ConnectedEnded - ConnectionStart).TotalSeconds;
                string fqdn = this.Server?.Fqdn ?? "null";
                ConnectionLog.Add(ConnectionLogEvent.ConnectionEnded, $"{fqdn}, {Protocol} [{(long)connectionSeconds}s]");
            }

            // Subscribers hear about the error before Disconnected is published.
            if (ConnectionError != null) { ConnectionErrored?.Invoke(this, new ConnectionErrorEventArgs(ConnectionError)); }

            // Published before analytics is recorded. The UI's Disconnected notice may then set
            // UserApparentDisconnectingEnd, and the check after this fills it with now only if it
            // is still unset.
            UpdateStateTo(ConnectionState.Disconnected);

            /*
            * UserInitiatedDisconnecting state will set when calling Disconnect() by user so here used if condition to check whether its getting 
            * set 
            */
            if (this.UserApparentDisconnectingEnd == DateTime.MinValue)
                this.UserApparentDisconnectingEnd = DateTime.Now;

            // All values are captured into locals first. Any exception from reading them or from
            // the analytics call is logged and does not stop the connector from being disposed.
            try
            {
                var connector = Connector;
                var debugMessage = DebugMessage;
                var useAutomaticSelection = FastestServerUsed;
                var openPort = connector?.Port ?? 0;
                var protocol = connector?.Protocol ?? Protocol;
                var vpnServer = Server;
                // Reads the monitors, which were stopped but not disposed, to refine the
                // connector's own reason.
                var disconnectReason = FindRealTerminationReason();
                BandwidthSnapshot bandwidth = Throughput;
                // TimeSpan.MinValue marks "not measured": always for error endings, and for normal
                // ones when the UI timings are incomplete.
                TimeSpan apparentTimeToDisconnect = fromError ? TimeSpan.MinValue : UserApparentTimeToDisconnect ?? TimeSpan.MinValue;
                // An error ending without any message gets a placeholder, so the analytics event
                // never carries an empty reason for it.
                if (fromError && String.IsNullOrEmpty(debugMessage))
                {
                    debugMessage = "Unkown error";
                }

                // Only connections that reached success record an ended event. Failed attempts
                // were already recorded through the started event.
                if (this.HasSuccessfullyConnected)
                {
                    this.Resolve<IVelneLorAnalytics>().RecordConnectionEndedEvent(vpnServer, protocol, useAutomaticSelection, openPort, disconnectReason, debugMessage, bandwidth, apparentTimeToDisconnect);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"Connection {ConnectionId}: Error occurred while recording Connection Ended Analytics: {ex}");
            }

            /* Cleanup / Dispose of the connector only after recording the reason for disconnection. */
            Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}:HandleConnectionEnded(): Calling DisposeConnector()");
            // Disposed only after the analytics above read the connector's port, protocol and
            // termination reason.
            DisposeConnector();

            PersistentState.Reset();
        }

        /// <summary>
        /// Starts from the connector's own reason. If that is Unknown or VestigialKill, it looks
        /// for a power or network event near the last time received bytes changed. Any exception,
        /// such as a monitor that never started, is logged and leaves the reason already found.
        /// </summary>
        private ConnectionTerminationAnalyticsReasons FindRealTerminationReason()
        {
            var reason = Connector?.TerminationReason ?? ConnectionTerminationAnalyticsReasons.Unknown;

            try
            {
                // The last moment inbound traffic was seen is the best estimate of when the tunnel
                // actually died.
                var lastTimeTotalBytesRecievedChanged = this._networkStateMonitor.InterfaceInformationAggregates[AggregationMethod.MaxAmongMonitoredInterfaces].LastTimeTotalBytesRecievedChanged;
                // With no traffic change recorded, the validation time is used instead. If that is
                // also MinValue, subtracting the window below throws and the catch keeps the
                // current reason.
                if (lastTimeTotalBytesRecievedChanged == DateTime.MinValue)
                    lastTimeTotalBytesRecievedChanged = this.ConnectingEnded;

                // The connector refines its reason given the time of last traffic. A null
                // connector gives Unknown.
                reason = this.Connector?.GetTerminationReason(lastTimeTotalBytesRecievedChanged) ?? ConnectionTerminationAnalyticsReasons.Unknown;

                /* Only assume it is more than that if 'unknown' or 'vestigial' */
                if (reason == ConnectionTerminationAnalyticsReasons.Unknown || reason == ConnectionTerminationAnalyticsReasons.VestigialKill)
                {
                    // The window is 30 s × 1.2 = 36 s each side. Example: last traffic at t=100 s
                    // searches 64 s to 136 s. Any power event in it gives PowerChange and takes
                    // priority. Otherwise, an interface change that came up with new addresses, or
                    // a change in status into or out of Up, gives NetworkChange.
                    var timeSpan = TimeSpan.FromSeconds(pollingInterval.TotalSeconds * 1.2);
                    var suspicionIntervalStart = lastTimeTotalBytesRecievedChanged - timeSpan;
                    var suspicionIntervalEnd = lastTimeTotalBytesRecievedChanged + timeSpan;

                    /* Check for suspicious power events */
                    if (this._powerStatusMonitor.PowerEvents.ToList().Where(pe => pe.Time <= suspicionIntervalEnd && pe.Time >= suspicionIntervalStart).Count() > 0)
                        return ConnectionTerminationAnalyticsReasons.PowerChange;

                    /* Check for suspicious network events */
                    if (this._networkStateMonitor.InterfaceInformationAggregates[AggregationMethod.Hypothetical]
                        .TopologyChanges
                        .ToList()
                        .Where(tc => ((tc.IPAddressesChanged && tc.NewStatus == OperationalStatus.Up)
                                  || (tc.PreviousStatus != tc.NewStatus
                                      && (tc.PreviousStatus == OperationalStatus.Up || tc.NewStatus == OperationalStatus.Up)))
                                  && tc.Time <= suspicionIntervalEnd
                                  && tc.Time >= suspicionIntervalStart).
                        Count() > 0)
                        return ConnectionTerminationAnalyticsReasons.NetworkChange;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"Error while determining the real reason for a termination," +
                    $" assiming the connector is right. Exception: {ex}");
            }

            // Reached when neither check matched or the checks threw. The connector's answer is
            // kept.
            return reason;
        }

        /// <summary>
        /// Turns connector state changes into this connection's state machine. Connected starts
        /// verification once. Disconnected ends or fails the connection. Other states stop
        /// monitoring and are published as they are.
        /// </summary>
        private void Connector_StateChanging(object sender, ConnectorStateChangingEventArgs args)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log($"Connection {ConnectionId}: Connector_StatusChanging called with new status {args?.NewState}");

                // Monitoring stops for every non-Connected state, including intermediate ones such
                // as Connecting, before the connection is torn down.
                if (args.NewState.Status != ConnectionStatus.Connected)
                    this.StopPeriodicMonitoring();

                // A Connected report returns before UpdateStateTo, so Connected is published only
                // after verification, by HandleConnectionSucceeded.
                if (args.NewState.Status == ConnectionStatus.Connected)
                {
                    var debugMessage = false;
                    // The flag named debugMessage records whether this call raised the result to
                    // ConnectionEstablished. The check-and-raise under the lock lets only the
                    // first Connected report start a verification.
                    lock (_stateMachineLockObject)
                    {
                        /*
                         * Once the connector says the connection is established
                         * the tunnel is checked before it is reported as connected.
                         */
                        if (ResultMessage < ConnectionAnalyticsResults.ConnectionEstablished)
                        {
                            debugMessage = true;
                            SetResultMessage(ConnectionAnalyticsResults.ConnectionEstablished);
                        }
                    }

                    if (debugMessage)
                    {
                        Logger.Log($"Connection {ConnectionId}: Connector reported tunnel established.");
                        // The returned task is not awaited, so this handler returns while
                        // verification continues. Verification publishes success or calls
                        // HandleConnectionError by itself.
                        VerifyConnectionSelf();
                        return;
                    }

                    // Covers repeated Connected reports and any that arrive once the result has
                    // already passed ConnectionEstablished.
                    Logger.Log($"Connection {ConnectionId}: Connected status requested by connector and ignored because we are already checking connectivity.");
                    return;
                }
                else if (args.NewState.Status == ConnectionStatus.Disconnected)
                {
                    Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Connector_StateChanging)}(): Handle transition to Disconnected state while {nameof(HasSuccessfullyConnected)} is {HasSuccessfullyConnected}");
                    // Whether the connection counts as ended or failed depends on
                    // HasSuccessfullyConnected, meaning whether verification passed.
                    if (this.HasSuccessfullyConnected)
                    {
                        if (Protocol == Protocol.WireGuard)
                        {
                            /*
                             The WireGuardService disconnect process is split into TerminateWireGuard and DeleteTunnelAdapter,
                             we get the initial event from TerminateWireGuard and the final event(along with status) from the WireGuard Tunnel Logger.
                             This change means that we will always use HandleConnectionEnded because the initial call is no longer considered an error
                             */
                            Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Connector_StateChanging)}(): Handle transition to Disconnected state for WireGuard by {nameof(HandleConnectionEnded)}()");
                            HandleConnectionEnded();
                        }
                        else
                        {
                            /*
                             * If we were connected and, we receive a disconnect state change, this is our only issue.
                             * Only if we never connected do we have an issue with connecting.
                             */
                            Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Connector_StateChanging)}(): Handle transition to Disconnected state by {nameof(HandleConnectionEnded)}(fromError={!(this.ResultMessage == ConnectionAnalyticsResults.ValidatedConnection)})");
                            // fromError is true unless ResultMessage reached ValidatedConnection.
                            // Because the result only rises, a validated connection always ends
                            // here as a normal disconnect.
                            HandleConnectionEnded((!(this.ResultMessage == ConnectionAnalyticsResults.ValidatedConnection)));
                        }
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Debug, $"Connection {ConnectionId}::{nameof(Connector_StateChanging)}(): Handle transition to Disconnected state by {nameof(HandleConnectionFailed)}()");
                        // The tunnel came down before validation, so the attempt is treated as
                        // failed.
                        HandleConnectionFailed();
                    }
                }

                // Published after the end/fail handlers, which have already published
                // Disconnected. For the Disconnected case this publishes the connector's own
                // Disconnected state once more.
                UpdateStateTo(args.NewState);

            }
        }

        /// <summary>
        /// Only records a reason when none exists yet. The check goes through the getter, so a
        /// connector message also counts.
        /// </summary>
        private void OnNetworkStateChanged(object sender, List<TopologyChangeDetails> changes)
        {
            if (this.DebugMessage == null)
                this.DebugMessage = "Network changed";
        }

        /// <summary>
        /// Passes the connector's desync notice to this connection's subscribers, keeping the
        /// connector as sender.
        /// </summary>
        private void Connector_DesyncDetected(object sender, EventArgs e)
        {
            this.DesyncDetected?.Invoke(sender, e);
        }

        /// <summary>
        /// Stores the connector's error on this connection and names the code for the debug
        /// message, then sends it through the general error path that ends or fails the connection.
        /// </summary>
        private void Connector_ConnectionError(object sender, ConnectionErrorEventArgs e)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log($"Connection {ConnectionId}: {nameof(Connector_ConnectionError)} called with {e.ConnectionError} while ResultMessage is {ResultMessage}");

                if (e.ConnectionError.ErrorType == ConnectionErrorType.Authentication)
                {
                    Logger.Log($"Connection {ConnectionId}: Connector reported an auth failure.");
                }

                if (e.ConnectionError.Code == (int)OpenVpnErrorCode.PROCESS_CREATION_FAILED)
                {
                    Logger.Log($"Connection {ConnectionId}: Connector reported a process creation failure.");
                }

                // Must be set before HandleConnectionError, whose teardown raises
                // ConnectionErrored only when ConnectionError is non-null.
                ConnectionError = e.ConnectionError;
                string ErrorCode = "Unknown Error";

                // Names are tried in order OpenVpnErrorCode, RASError, WireGuardErrorType, and the
                // first enum that defines the code wins. Example: a code defined in none of them
                // gives "Unknown Error ( code )".
                if (Enum.IsDefined(typeof(OpenVpnErrorCode), e.ConnectionError.Code))
                    ErrorCode = ((OpenVpnErrorCode)e.ConnectionError.Code).ToString();
                else if (Enum.IsDefined(typeof(RASError), e.ConnectionError.Code))
                    ErrorCode = ((RASError)e.ConnectionError.Code).ToString();
                else if (Enum.IsDefined(typeof(WireGuardErrorType), e.ConnectionError.Code))
                    ErrorCode = ((WireGuardErrorType)e.ConnectionError.Code).ToString();

                HandleConnectionError($"{ErrorCode} ( {e.ConnectionError.Code } )");
            }
        }

        /// <summary>
        /// Keeps only the first reason. A later exception does not overwrite an earlier connector
        /// or network message.
        /// </summary>
        private void Connector_ExceptionThrown(Exception exception)
        {
            if(this.DebugMessage == null)
                this.DebugMessage = FormatDebugMessage("The connector threw an exception", exception);
        }

        /// <summary>
        /// Appends a detailed exception description to the message. A null exception returns the
        /// message unchanged.
        /// </summary>
        private string FormatDebugMessage(string message, Exception exception)
        {
            if (exception == null)
                return message;

            string exceptionString;
            try
            {
                exceptionString = new ExceptionFormatter().Format(
                    exception,
                    ExceptionFormatter.Options.ClassName   |
                    ExceptionFormatter.Options.StackTrace  |
                    ExceptionFormatter.Options.TargetSite  |
                    ExceptionFormatter.Options.Message     |
                    ExceptionFormatter.Options.Data,
                    5);
            }
            catch (Exception error)
            {
                // If the formatter itself throws, a short form of both exceptions is used.
                // Example: "IOException (Foo.Bar)(fallback after NullReferenceException (unknown
                // method))".
                exceptionString = $"{FormatException(exception)}(fallback after {FormatException(error)})";
            }

            return $"{message}: {exceptionString}";
        }

        private string FormatException(Exception ex)
        {
            // The method is written as the reflected type's name followed by the method name, or
            // "unknown method" when no target site is available.
            string method = ex?.TargetSite != null ? $"{ex.TargetSite.ReflectedType?.Name}.{ex.TargetSite.Name}" : "unknown method";
            string type = ex?.GetType().Name ?? "unrecognized exception";
            return $"{type} ({method})";
        }

        /// <summary>
        /// Builds a ConnectionError from the code, the status and the given resolver, or a
        /// GeneralVpnErrorMessageResolver by default, and then runs the common error path below.
        /// </summary>
        private void HandleConnectionError(string debugMessage, int code, ConnectionStatus status, IErrorMessageResolver resolver = null, Exception error = null)
        {
            using (Logger.LogicalScope())
            {
                ConnectionError = new ConnectionError(code, (resolver ?? new GeneralVpnErrorMessageResolver()), status);
                HandleConnectionError(debugMessage, error);
            }
        }

        /// <summary>
        /// Common error path. It logs, fills missing timestamps, stores the debug message and adds
        /// a connection-log entry. It then fails the attempt, or ends it as an error when
        /// ResultMessage is ValidatedConnection. Because the end and fail handlers run only once, a
        /// second error on the same object only logs.
        /// </summary>
        private void HandleConnectionError(string debugMessage, Exception error = null)
        {
            using (Logger.LogicalScope())
            {
                var exceptionMessage = error == null ? "" : $" Exception {error}";
                Logger.Log(AlertLevels.Warning, $"Connection {ConnectionId}: {debugMessage}.{exceptionMessage}");

                // For Protocol.WireGuard, the manager is asked to refresh the kill switch, since
                // Connect disables it before that tunnel starts.
                if (Protocol == Protocol.WireGuard)
                {
                    this.Resolve<IVelneLorManager>().UpdateKillSwitchState();
                }

                // Must run before the duration below, or ConnectedEnded could still be MinValue
                // and give a huge negative value.
                HandleTimesForConnectionEnded();

                // FormatDebugMessage returns null only when debugMessage was null, so the last
                // stored message survives a null.
                string formattedMessage = FormatDebugMessage(debugMessage, error);
                if (formattedMessage != null)
                    DebugMessage = formattedMessage;

                try
                {
                    // Example: ConnectingStart at t=10 s and an error at t=25 s log "[15s]".
                    // Failures in building this entry are logged so they do not stop the teardown
                    // below.
                    long seconds = (long)(ConnectedEnded - ConnectingStart).TotalSeconds;
                    ConnectionLog.Add(ConnectionLogEvent.ConnectionError, $"{Server?.Fqdn}, {Protocol}  [{seconds}s] Err: {ConnectionError?.Code}, State: {ConnectionError?.PreviousStatus}");
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Warning, $"Connection {ConnectionId}: Error occurred while processing connection error: {ex}");
                }

                // ResultMessage, not HasSuccessfullyConnected, picks the path. Verification sets
                // ValidatedConnection before it calls HandleConnectionSucceeded.
                if (ResultMessage != ConnectionAnalyticsResults.ValidatedConnection)
                {
                    HandleConnectionFailed();
                }
                else
                {
                    HandleConnectionEnded(true);
                }

            }
        }

        /// <summary>
        /// Fills only the unset timestamps with one shared now, so durations computed at the end
        /// never start from MinValue. Example: a failure before validation gives a ConnectingEnded
        /// and ConnectedEnded equal to the failure time.
        /// </summary>
        private void HandleTimesForConnectionEnded()
        {
            DateTime now = DateTime.Now;

            // Covers endings that happen before Connect has set a start time, such as a disconnect
            // before Connect.
            if (ConnectingStart == DateTime.MinValue)
                ConnectingStart = now;

            if (ConnectingEnded == DateTime.MinValue)
                ConnectingEnded = now;

            if (ConnectedEnded == DateTime.MinValue)
                ConnectedEnded = now;

        }

        /// <summary>
        /// Moves ResultMessage forward only. Example: when the current value's underlying number is
        /// greater than result's, the call does nothing. The persistent-state write happens outside
        /// the lock and only when the value changed.
        /// </summary>
        private void SetResultMessage(ConnectionAnalyticsResults result)
        {
            var storedPersistentState = false;
            lock (_stateMachineLockObject)
            {
                if (ResultMessage < result)
                {
                    Logger.Log(AlertLevels.Warning, $"Connection {ConnectionId} {nameof(ResultMessage)} changing from {ResultMessage} to {result}.");
                    this.ResultMessage = result;
                    storedPersistentState = true;
                }
            }
            if (storedPersistentState)
                PersistentState.Update(this, Connector, ConnectingStart, ConnectingEnded, ResultMessage.ToString(), DebugMessage);
        }

        /// <summary>
        /// Removes the same eight handlers SetupConnector adds, then disposes the connector.
        /// Connector itself is not cleared, so calling this again unsubscribes and disposes the
        /// same object again.
        /// </summary>
        private void DisposeConnector()
        {
            var connector = Connector;
            if (connector != null)
            {
                connector.ConnectionError -= Connector_ConnectionError;
                connector.DesyncDetected -= Connector_DesyncDetected;
                connector.FirstPacketSent -= Connector_FirstPacketSent;
                connector.FirstReplyRecieved -= Connector_FirstReplyRecieved;
                connector.HandshakeSucceeded -= Connector_HandshakeSucceeded;
                connector.TunnelSetupStarted -= Connector_TunnelSetupStarted;
                connector.StateChanging -= Connector_StateChanging;
                connector.ExceptionThrown -= Connector_ExceptionThrown;
                // Disposed after unsubscribing, so events raised during disposal do not come back
                // into this connection.
                connector.Dispose();
            }
        }


        /// <summary>
        /// Keep Track of time that user was waiting for connection to disconnect.
        /// </summary>
        private void ConnectionStatusUIUpdateSent(object sender, ConnectionInformationEventArgs e)
        {
            /*
             * Connection Status : Disconnected
             * Before we get to disconnected, we get Disconnecting
             */
            if (e.State.Status == ConnectionStatus.Disconnected)
            {
                // Each Disconnected notice overwrites the end time. The subscription is then
                // removed so later UI updates cannot move it.
                this.UserApparentDisconnectingEnd = DateTime.Now;

                /*
                 * Stop listening to updates.
                 */
                this.Resolve<IVelneLorManager>().ConnectionInformationPublished
                    -= ConnectionStatusUIUpdateSent;
            }
            else if (e.State.Status == ConnectionStatus.Disconnecting)
            {
                // Only the first Disconnecting notice counts, so repeated notices do not shorten
                // the measured span.
                if (this.UserApparentDisconnectingStart == DateTime.MinValue)
                    this.UserApparentDisconnectingStart = DateTime.Now;
            }
        }

        /// <summary>
        /// Creates the monitors lazily and starts whichever is not running. Repeated calls while
        /// they run do nothing.
        /// </summary>
        private void StartPeriodicMonitoring()
        {
            lock (throughputMonitoringLock)
            {
                // A stopped monitor is restarted rather than replaced, so its collected history
                // stays available.
                if (this._networkStateMonitor == null || !this._networkStateMonitor.IsRunning)
                {
                    // Named after the connection id and polled every pollingInterval.
                    if (this._networkStateMonitor == null)
                        this._networkStateMonitor = this.Resolve<INetworkStateMonitorFactory>().Create(this.pollingInterval, $"Connection {ConnectionId}");
                    Logger.Log($"Connection {ConnectionId}: Starting to monitor network throughput");
                    // The handler is added on every start and removed on every stop of a running
                    // monitor, so one subscription exists per running period.
                    this._networkStateMonitor.TopologyChangeDetected += OnNetworkStateChanged;
                    this._networkStateMonitor.Start();
                }

                // The power monitor is resolved from the container and not created here. Dispose
                // later disposes that resolved instance.
                if (this._powerStatusMonitor == null || !this._powerStatusMonitor.IsRunning)
                {
                    if (this._powerStatusMonitor == null)
                        this._powerStatusMonitor = this.Resolve<IPowerStatusMonitor>();
                    Logger.Log($"Connection {ConnectionId}: Starting to power state monitoring");
                    this._powerStatusMonitor.Start();
                }
            }
        }

        /// <summary>
        /// Stops only monitors that are running and keeps both objects, so their data can still be
        /// read for termination analysis after a stop.
        /// </summary>
        private void StopPeriodicMonitoring()
        {
            lock (throughputMonitoringLock)
            {
                /*
                 * Stop throughput monitoring.
                 */
                if (this._networkStateMonitor != null && this._networkStateMonitor.IsRunning)
                {
                    // Stopping before unsubscribing means a last change detected while stopping
                    // can still set the debug message.
                    this._networkStateMonitor.Stop();
                    this._networkStateMonitor.TopologyChangeDetected -= OnNetworkStateChanged;
                    Logger.Log($"Connection {ConnectionId}: Network throughput monitoring stopped");
                }

                /*
                 * Stop power monitoring.
                 */
                if (this._powerStatusMonitor != null && this._powerStatusMonitor.IsRunning)
                {
                    // Stopping keeps the recorded power events that FindRealTerminationReason
                    // searches afterwards.
                    this._powerStatusMonitor.Stop();
                    Logger.Log($"Connection {ConnectionId}: PowerState Monitoring stopped");
                }
            }
        }

        #endregion Private Methods
    }
}
