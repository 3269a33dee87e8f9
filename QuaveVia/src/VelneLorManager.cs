using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;
using System.IO;
using System.ComponentModel;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Globalization;
using Dns = System.Net.Dns;

using Newtonsoft.Json;

using Catel.Collections;
using Catel.IoC;

using WelleRo;
using WelleRo.Networking;
using WelleRo.Networking.Wifi;
using WelleRo.Networking.Tumbling;
using WelleRo.Threading;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.Enums;
using WelleRo.TeltaLix.WebAPIs;
using WelleRo.TeltaLix.WebAPIs.UpdateAPI;
using WelleRo.WebAPIs.TeltaLix;

using Log;

using JaltaVan;
using JaltaVan.Channels;
using JaltaVan.Messaging;
using JaltaVan.Messaging.Messages;

using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;

using IPC;
using IPC.Messages;
using IPC.Messages.Account;
using IPC.Messages.Alerts;
using IPC.Messages.AutomaticTroubleshooting;
using IPC.Messages.Connections;
using IPC.Messages.InstallDriver;
using IPC.Messages.PerApp;
using IPC.Messages.Servers;
using IPC.Messages.Settings;
using IPC.Messages.Updates;
using IPC.Messages.WiFi;

using QuaveVia.Classes;
using QuaveVia.Connections;
using QuaveVia.Interfaces;
using QuaveVia.Properties;

using CalroNor;

namespace QuaveVia
{
    /// <summary>
    /// This class is the main class for the backend of the VPN application.
    /// </summary>
    public class VelneLorManager : IVelneLorManager, IDisposable
    {
        #region Constants

        private const int DefaultTimeoutMilliseconds = 10000;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="VelneLorManager"/> class which hooks events
        /// from the managers, registers the IPC message handlers and starts topology logging.
        /// </summary>
        public VelneLorManager()
        {
            this.Resolve<IServicePropertiesManager>().PropertyChanged += _servicePropertiesManager_PropertyChanged;
            ServiceLocator.Default.ResolveType<IKillSwitchManager>().KillSwitchStateChangedEvent += _killSwitchManager_StateChanged;

            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            connectionManager.ConnectionStateChanged += OnConnectionStateUpdate;
            connectionManager.DesyncDetected += OnDesyncDetected;
            connectionManager.PublicIpAddressChanged += OnPublicIpAddressChanged;
            connectionManager.CountryCodeChanged += OnCountryCodeChanged;
            connectionManager.TroubleshootingStatusUpdated += OnTroubleshootingStatusUpdated;

            _publishQueue = new ProducerConsumerQueue(workerCount: 1);
            var ipcCommunicator = this.Resolve<ICommunicator>();
            var ipcManager = this.Resolve<IIpcManager>();
            ipcCommunicator.Register<UpdateSystemAlertIpcMessage>((msg, tag) => HandleUpdateSystemAlertMessage(msg, tag), null);

            // Connection
            ipcCommunicator.Register<PublishConnectionStateRequestIpcMessage>(_ =>
                _publishQueue.Enqueue(() => PublishConnectionInformation()));
            ipcCommunicator.Register<ConnectRequestIpcMessage>(msg => HandleConnectRequestMessage(msg));
            ipcCommunicator.Register<DisconnectRequestIpcMessage>(msg => HandleDisconnectRequestMessage(msg));

            // server-related
            ipcCommunicator.Register<PingServersRequestIpcMessage>((msg, tag) => HandlePingServersRequestMessage(msg, tag), null);
            ipcCommunicator.Register<UpdateServerListIpcMessage>((msg, tag) => HandleUpdateServerListMessage(msg, tag), null);

            // per-app
            ipcCommunicator.Register<PerAppRequestIpcMessage>((msg, tag) => HandlePerAppRequestMessage(msg, tag), null);

            // crash-report
            ipcCommunicator.Register<ProcessCrashReportsRequestIpcMessage>(HandleProcessCrashReportsRequestIpcMessage);

            // server list
            ipcCommunicator.Register<PublishServerListIpcMessage>(HandlePublishServerListMessage, null);

            // wifi
            ipcCommunicator.Register<PublishTrustedNetworksChangedIpcMessage>(HandlePublishTrustedNetworksChangedMessage, null);

            // account, networks and settings
            ipcCommunicator.Register<PublishAccountStateIpcMessage>(HandlePublishAccountStateIpcMessage);
            ipcCommunicator.Register<PublishAvailableNetworksIpcMessage>(HandlePublishAvailableNetworksMessage);
            ipcCommunicator.Register<PublishTrustedNetworksIpcMessage>(HandlePublishTrustedNetworksMessage);
            ipcCommunicator.Register<SelectedServerRequestIpcMessage>(HandleSelectedServerRequestMessage);
            ipcCommunicator.Register<SettingPublishIpcMessage<bool>>(HandleSettingPublishMessage<bool>);
            ipcCommunicator.Register<SettingRequestIpcMessage<bool>>(HandleSettingRequestMessage<bool>);
            ipcCommunicator.Register<SettingPublishIpcMessage<bool?>>(HandleSettingPublishMessage<bool?>);
            ipcCommunicator.Register<SettingRequestIpcMessage<bool?>>(HandleSettingRequestMessage<bool?>);
            ipcCommunicator.Register<SettingPublishIpcMessage<CultureInfo>>(HandleSettingPublishMessage<CultureInfo>);
            ipcCommunicator.Register<SettingRequestIpcMessage<CultureInfo>>(HandleSettingRequestMessage<CultureInfo>);
            ipcCommunicator.Register<SettingPublishIpcMessage<KillSwitchModeEnum>>(HandleSettingPublishMessage<KillSwitchModeEnum>);
            ipcCommunicator.Register<SettingRequestIpcMessage<KillSwitchModeEnum>>(HandleSettingRequestMessage<KillSwitchModeEnum>);
            ipcCommunicator.Register<SettingPublishIpcMessage<NotificationPreferenceEnum>>(HandleSettingPublishMessage<NotificationPreferenceEnum>);
            ipcCommunicator.Register<SettingRequestIpcMessage<NotificationPreferenceEnum>>(HandleSettingRequestMessage<NotificationPreferenceEnum>);
            ipcCommunicator.Register<SettingPublishIpcMessage<OpenVpnPortsAndTransportProtocolConfigCollection>>(HandleSettingPublishMessage<OpenVpnPortsAndTransportProtocolConfigCollection>);
            ipcCommunicator.Register<SettingRequestIpcMessage<OpenVpnPortsAndTransportProtocolConfigCollection>>(HandleSettingRequestMessage<OpenVpnPortsAndTransportProtocolConfigCollection>);
            ipcCommunicator.Register<SettingPublishIpcMessage<CybeDex.Enums.Protocol>>(HandleSettingPublishMessage<CybeDex.Enums.Protocol>);
            ipcCommunicator.Register<SettingRequestIpcMessage<CybeDex.Enums.Protocol>>(HandleSettingRequestMessage<CybeDex.Enums.Protocol>);
            ipcCommunicator.Register<SettingPublishIpcMessage<string>>(HandleSettingPublishMessage<string>);
            ipcCommunicator.Register<SettingRequestIpcMessage<string>>(HandleSettingRequestMessage<string>);
            ipcCommunicator.Register<SettingPublishIpcMessage<TapAdapterType>>(HandleSettingPublishMessage<TapAdapterType>);
            ipcCommunicator.Register<SettingRequestIpcMessage<TapAdapterType>>(HandleSettingRequestMessage<TapAdapterType>);

            // automatic troubleshooting
            ipcCommunicator.Register<ReportRequestIpcMessage>(HandleTroubleshootingReportRequestIpcMessage);
            ipcCommunicator.Register<RequestIpcMessage>(HandleTroubleshootingRequestMessage);

            // re-install
            ipcCommunicator.Register<ReinstallRequestIpcMessage>(HandleReinstallRequestIpcMessage);

            // updates
            this.Resolve<IUpdatesManager>().UpdateAvailable += _updatesManager_UpdateAvailable;
            ipcManager.Connected += () => this.Resolve<IUpdatesManager>().Check();
            this.Resolve<IReinstallHelper>().InstallerDownloaded += _reinstaller_InstallerDownloaded;

            // authentication
            IAuthManager authManager = this.Resolve<IAuthManager>();
            authManager.AuthStateChanged += _authManager_AuthStateChanged;
            authManager.AuthenticationErrorEvent += _authManager_AuthenticationErrorEvent;
            authManager.AccountSettingsUpdated += _authManager_AccountSettingsUpdated;

            // per-app events
            if (Catel.IoC.ServiceLocator.Default.ResolveType<IFenlatecFeatureToggler>().IsEnabled(Feature.PerApp))
            {
                IPerAppListManager perAppListManager = this.Resolve<IPerAppListManager>();
                perAppListManager.UpdateAppsListFromFileSystemCompleted += _perAppListManager_UpdateAppsListFromFileSystemCompleted;
                perAppListManager.UpdateAppsListFromFileSystemError += _perAppListManager_UpdateAppsListFromFileSystemError;
            }

            this.Resolve<CybeDex.IConnectionLog>().OnConnectionLogUpdate += PublishConnectionLogUpdate;

            ServiceLocator.Default.RegisterInstance<IIpcStateManager>(new IpcStateManager(ipcManager));

            try
            {
                ConfigureTopologyLogging();
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Unexpected error while attempting to start network topology logging thread. VelneLor will continue to function, network topology information will not be available in the connection or service logs. Exception: {ex}");
            }

            Logger.Log(AlertLevels.Debug, $"Instanse ({GetHashCode()}) created.");
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the current authentication state for the backend. This returns <c>Unauthenticated</c> if the backend has no authentication manager wired up.
        /// </summary>
        public AuthenticationState AuthState => this.ResolveOrDefault<IAuthManager>()?.CurrentAuthState ?? AuthenticationState.Unauthenticated;

        /// <summary>
        /// Gets the currently selected protocol configured in The ServicePropertiesManager.
        /// </summary>
        public Protocol Protocol => (Protocol)this.Resolve<IServicePropertiesManager>().GetProperty("VpnProtocol");

        /// <summary>
        /// Gets or sets the currently selected server configured in The ServicePropertiesManager. Note that it is the
        /// caller's responsibility to ensure that the specified server supports the current protocol; no validation
        /// is performed on the setter.
        /// </summary>
        public IVpnServer Server
        {
            get => (VPNServer)this.Resolve<IServicePropertiesManager>().GetProperty("VpnServer");
            set => this.Resolve<IServicePropertiesManager>().SetProperty("VpnServer", value);
        }

        /// <summary>
        /// Gets the available servers for display in the UI.
        /// If the user is authenticated, this is the list of servers from the account settings.
        /// Otherwise, this is the list of servers available to unauthenticated users.
        /// </summary>
        public IList<IVpnServer> Servers
        {
            get
            {
                IAuthManager authManager = this.ResolveOrDefault<IAuthManager>();
                if (authManager == null || authManager.CurrentAuthState == AuthenticationState.Unauthenticated)
                    return _unauthenticatedServers;

                var accountSettingsBag = authManager.AccountSettingsBag;
                return accountSettingsBag?.Servers?.Cast<IVpnServer>().ToList();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the application is running.
        /// </summary>
        private bool AppIsRunning => this.ResolveOrDefault<ICommunicator>()?.IsConnected ?? false;

        private ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();

        #endregion

        public void ServiceFullyStarted()
        {
            InitializeState();
            UpdateKillSwitchState();

            // init wifi portion async so it doesn't block service usage
            _ = Task.Run(() => _InitWifi());

            // if auto-connect fails, mark full start state as complete
            if (!_InitAutoConnect())
            {
                this.Resolve<IServicePropertiesManager>().SetProperty("IsServiceFullyStarted", true);
            }

            TryUpdateUnauthenticatedServerList();
        }

        private bool _InitAutoConnect()
        {
            IAuthManager authManager = this.Resolve<IAuthManager>();
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            IServiceSettings serviceSettings = this.Resolve<IServiceSettings>();

            bool wasAttemptingAutoConnect = false;
            if (!connectionManager.CheckCanConnect())
            {
                return false;
            }
            try
            {
                // If the service was stopped while there was an existing connection, attempt to restore the
                // connection on startup.
                if (authManager.CurrentAuthState != AuthenticationState.Unauthenticated && authManager.AccountSettingsBag != null && Server != null && Protocol != Protocol.NotSelected)
                {
                    Logger.Log(AlertLevels.Debug, "Attempting to restore an existing connection on startup");
                    if (connectionManager.TryRestoreConnection(Server, Protocol))
                        wasAttemptingAutoConnect = true;
                }
            }
            catch (Exception ex)
            {
                wasAttemptingAutoConnect = false;
                Logger.Log(AlertLevels.Error, $"Unexpected error occurred while restoring an existing connect at service startup: {ex}");
            }

            try
            {
                if (AuthState != AuthenticationState.Unauthenticated && authManager.AccountSettingsBag != null &&
                    serviceSettings.ConnectOnStartup && !string.IsNullOrEmpty(serviceSettings.Username) &&
                    !string.IsNullOrEmpty(serviceSettings.Password) && Protocol != Protocol.NotSelected)
                {
                    Logger.Log(AlertLevels.Debug, "Attempting to connect on startup");

                    wasAttemptingAutoConnect = true;
                    Connect(FenlatecConnectCause.AutoStartup);
                }
            }
            catch (Exception ex)
            {
                wasAttemptingAutoConnect = false;
                Logger.Log(AlertLevels.Critical, $"Unexpected error occurred while processing auto connect at windows startup: {ex}");
            }

            return wasAttemptingAutoConnect;
        }

        private void _InitWifi()
        {
            try
            {
                var unknownWifiManager = ServiceLocator.Default.ResolveType<IUnknownWifiManager>();
                unknownWifiManager.UnknownSsidConnected += UnknownWifiManager_UnknownSsidConnected;
                unknownWifiManager.PollingEnabled = this.Resolve<IServiceSettings>().ConnectOnUnknownWifi;
                unknownWifiManager.InitWifi();
                UpdateWiFiManagerEnabledState();
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error occurred while configuring UnknownWifiManager: {ex}");
            }
        }

        /// <summary>
        /// Occurs when connection information has been published.
        /// </summary>
        public event EventHandler<ConnectionInformationEventArgs> ConnectionInformationPublished;

        /// <summary>
        /// Occurs when account settings are published.
        /// </summary>
        public event EventHandler<IAccountSettingsBag> AccountSettingsPublishEvent;

        /// <summary>
        /// Occurs when connection log is updated.
        /// </summary>
        public event EventHandler<ConnectionLogUpdateArgs> ConnectionLogUpdatePublishEvent;

        /// <summary>
        /// Occurs when the update app list from file system has completed.
        /// </summary>
        public event EventHandler<UpdateAppsListFromFileSystemCompletedEventArgs> UpdateAppsListFromFileSystemCompleted;

        /// <summary>
        /// Occurs when the update app list from file system has completed with errors.
        /// </summary>
        public event EventHandler<UpdateAppsListFromFileSystemErrorEventArgs> UpdateAppsListFromFileSystemError;

        /// <summary>
        /// Occurs when the authentication state has changed.
        /// </summary>
        public event EventHandler<AuthenticationStateEventArgs> AuthenticationStatePublishEvent;

        /// <summary>
        /// Occurs when there was an authentication error.
        /// </summary>
        public event EventHandler<AuthenticationErrorEventArgs> AuthenticationErrorPublishEvent;

        /// <summary>
        /// Occurs when the kill switch has been engaged or disengaged.
        /// </summary>
        public event EventHandler<KillSwitchStateChangedEventArgs> KillSwitchStateChangedPublishEvent;

        /// <summary>
        /// Occurs when the get optimized MTU completed successfully.
        /// </summary>
        public event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;

        /// <summary>
        /// Occurs when the get optimized MTU has an error.
        /// </summary>
        public event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;

        /// <summary>
        /// Occurs when the service stop handler is called.
        /// </summary>
        public event EventHandler<ServiceStopEventArgs> ServiceStopPublishEvent;

        /// <summary>
        /// Occurs when property changed event raised.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs> PropertyChangedPublishEvent;

        /// <summary>
        /// Occurs when the troubleshooting status has been updated.
        /// </summary>
        public event EventHandler<Tuple<Status, List<Tuple<Protocol, Status>>>> TroubleshootingStatusUpdated;

        /// <summary>
        /// Connects to the <see cref="Server"/> using the <see cref="Protocol"/> and publishes connection status changed event.
        /// </summary>
        /// <param name="cause">The cause of the connection.</param>
        /// <returns>True if the request was successfully processed, which implies the user was allowed to begin connection process,
        /// but the connection begin may still have failed.</returns>
        public async Task<bool> Connect(FenlatecConnectCause cause)
        {
            using (Logger.LogicalScope())
            {
                IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();

                if (!connectionManager.CheckCanConnect())
                {
                    return false;
                }

                if (connectionManager.CurrentState.Status == ConnectionStatus.OptimizeMtuInProgress)
                {
                    Logger.Log(AlertLevels.Warn, "An MTU Optimize test appears to be running, so we cannot connect.");
                    return false;
                }

                // Ignore if already (or still making) connection
                // (an app sending a new message to reconnect could have happened before
                // the connected-publish finished which was initiated by the original connect call)
                if (connectionManager.CurrentState.Status != ConnectionStatus.Disconnected)
                {
                    PublishFullState();
                    return false;
                }

                // Ignore if no user is logged in
                IAuthManager authManager = this.ResolveOrDefault<IAuthManager>();
                if (authManager?.CurrentAuthState == AuthenticationState.Unauthenticated)
                {
                    Logger.Log(AlertLevels.Warn, "A connection attempt is being ignored because no user is logged in");
                    UpdateWiFiManagerEnabledState();
                    PublishFullState();
                    return false;
                }

                Logger.Log(AlertLevels.Debug, cause.IsManualReason() ? "Manual connection triggered" : "Auto-connection triggered");

                return await connectionManager.Connect(cause);
            }
        }

        /// <summary>
        /// Disconnects from the <see cref="Server"/>.
        /// </summary>
        /// <param name="cause">The reason for the disconnect.</param>
        /// <returns>True if the request was successfully processed.</returns>
        public Task<bool> Disconnect(FenlatecDisconnectCause cause)
        {
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            return connectionManager.Disconnect(cause);
        }

        #region Optimize MTU Methods

        /// <summary>
        /// Runs the MTU optimization test and publishes its result.
        /// </summary>
        public void BeginOptimizeMtuTest()
        {
            // This lock prevents this method body from running again while a test is in progress.
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            lock (connectionManager)
            {
                // Ignore if already (or still making) connection
                if (connectionManager.CurrentState.Status != ConnectionStatus.Disconnected)
                {
                    PublishFullState();
                    PublishGetOptimizedMtuError();
                    return;
                }
                try
                {
                    // For Optimize MTU, use alternate DNS setting, if enabled.
                    IServiceSettings serviceSettings = this.Resolve<IServiceSettings>();
                    var server = Server;
                    var protocol = Protocol;
                    var config = this.Resolve<IServicePropertiesManager>().GetConfig(protocol, server.Fqdn);

                    IPAddress primaryDns = null, secondaryDns = null;
                    if (serviceSettings.AlternateDnsEnabled)
                    {
                        Logger.Log(AlertLevels.Debug, "VelneLorManager::BeginOptimizeMtuTest: Alternate DNS is enabled. Will attempt to use the following DNS addresses: "
                                        + serviceSettings.AlternateDnsPrimary + ", " + serviceSettings.AlternateDnsSecondary);
                        // Convert Alternate DNS IPs from string to IPAddresses.
                        try
                        {
                            primaryDns = IPAddress.Parse(serviceSettings.AlternateDnsPrimary);
                            secondaryDns = IPAddress.Parse(serviceSettings.AlternateDnsSecondary);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(AlertLevels.Error, $"Failed to start MTU optimization due to IP-parsing error: {ex}");
                        }

                        Logger.Log(AlertLevels.Debug, $"Optimizing MTU with DNS {primaryDns} and {secondaryDns}");
                    }

                    Logger.Log(AlertLevels.Debug, "Running MTU optimization with FenlatecDNS services");

                    var username = this.Resolve<IConnectionFactory>().GetConnection(null, Protocol.NotSelected, 0, FenlatecConnectCause.OptimizeMtu).FormattedTag;
                    var credentials = this.Resolve<IAuthManager>().GetCredentials("BeginOptimizeMtuTest");
                    credentials.UserName += username;

                    var connectionConfiguration = new ConnectionConfiguration
                    {
                        Credentials = credentials,
                        VpnServer = server,
                        Protocol = protocol,
                        PrimaryAlternateDns = primaryDns,
                        SecondaryAlternateDns = secondaryDns
                    };

                    connectionManager.MtuOptimizationTestCompleted += OnMtuTestCompleted;
                    connectionManager.MtuOptimizationTestFailed += OnMtuTestError;
                    using (new ScopedSynchronizationContext())
                    {
                        connectionManager.OptimizeMtuAsync(connectionConfiguration, config).Wait();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"VelneLorManager::BeginOptimizeMtuTest: Error occurred: {ex}");
                    PublishGetOptimizedMtuError();
                }
                finally
                {
                    connectionManager.MtuOptimizationTestCompleted -= OnMtuTestCompleted;
                    connectionManager.MtuOptimizationTestFailed -= OnMtuTestError;
                }
            }
        }

        #endregion

        #region Protection System Methods

        private readonly object _protectionSystemLockObject = new object();
        private bool _protectionSystemConnectedState;

        private void ManageProtectionSystems()
        {
            // ensure we don't have more than one thread trying to manage protection
            lock (_protectionSystemLockObject)
            {
                var serviceSettings = this.Resolve<IServiceSettings>();
                var connectionState = this.Resolve<IFenlatecConnectionManager>().CurrentState;

                if (!_protectionSystemConnectedState && connectionState == ConnectionState.Connected)
                {
                    Logger.Log(AlertLevels.Debug, "Protection Systems moving to Connected state.");
                    _protectionSystemConnectedState = true;

                    UpdateKillSwitchState();

                    // dns leak
                    if (serviceSettings.DnsLeakProtectionEnabled)
                    {
                        this.Resolve<IDnsLeakProtectionManager>().Enable(Protocol);
                    }

                    this.Resolve<ITunnelIntegrityManager>().Enable();

                    if (serviceSettings.PerAppManagementEnabled)
                    {
                        this.Resolve<IPerAppManager>().Enable();
                    }
                }
                else if (_protectionSystemConnectedState && connectionState == ConnectionState.Disconnected)
                {
                    Logger.Log(AlertLevels.Debug, "Protection Systems moving to non-Connected state.");
                    _protectionSystemConnectedState = false;

                    // always attempt cleanup regardless of protection settings
                    // could've been in the middle of tearup and turned something on.
                    this.Resolve<IDnsLeakProtectionManager>().Disable();
                    this.Resolve<IPerAppManager>().Disable();
                    this.Resolve<ITunnelIntegrityManager>().Disable();

                    UpdateKillSwitchState();
                }
            }
        }

        #endregion

        #region IVpnConnector Handlers

        private void OnConnectionStateUpdate(ConnectionStateEventArgs stateInformation)
        {
            // turn kill switch and anti-leak protection systems on/off as needed
            try
            {
                // for ES, only manage protection once the handshake has reached the credentials stage
                if (Protocol == Protocol.EasyStealth)
                {
                    if (stateInformation.NewStates.SubStatus ==
                        ConnectionSubStatus.ChameleonReady_Handshaking_RequestingCredentials ||
                        stateInformation.NewStates.SubStatus ==
                        ConnectionSubStatus.ChameleonReady_Handshaking_CredentialsVerified)
                    {
                        ManageProtectionSystems();
                    }
                }
                else
                {
                    ManageProtectionSystems();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"{nameof(VelneLorManager)} Error occurred while updating Protection Systems: {ex}");
            }


            // Update is service fully started
            try
            {
                var servicePropertiesManager = this.Resolve<IServicePropertiesManager>();
                if (!(bool)servicePropertiesManager.GetProperty("IsServiceFullyStarted"))
                {
                    if (stateInformation.NewStates.Status != ConnectionStatus.Disconnected)
                    {
                        servicePropertiesManager.SetProperty("IsServiceFullyStarted", true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"{nameof(VelneLorManager)} Error occurred while updating to Connected state: {ex}");
            }


            try
            {
                if (stateInformation.OldStates.Status != ConnectionStatus.Disconnected)
                {
                    if (stateInformation.NewStates.Status == ConnectionStatus.Disconnected)
                    {
                        Logger.Log(AlertLevels.Debug, $"Connection to '{Server}' over {Protocol.ToFriendlyString()} terminated");
                        IAuthManager authManager = this.Resolve<IAuthManager>();
                        if (authManager.AccountSettingsBag.Servers.Find(s => s.Rank == -1) != null)
                            authManager.RefreshAccountSettings(true);

                        // Update usage information without waiting for next polling.
                        if (authManager.AccountSettingsBag != null && authManager.AccountSettingsBag.IsUsageBased)
                        {
                            Logger.Log(AlertLevels.Debug, "Querying for updated usage after disconnect.");
                            var credentials = authManager.GetCredentials("OnConnectionStateUpdate");
                            if (credentials != null)
                            {
                                VpnUsageBag vpnUsageBag = VpnUsageProvider.UpdateVpnUsageAsync(credentials).Result;
                                if (vpnUsageBag != null)
                                {
                                    authManager.UpdateAccountSettingsBagWithVpnUsageInformation(vpnUsageBag);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"VelneLorManager: Error occurred while updating to Disconnected state: {ex}");
            }

            _publishQueue.Enqueue(() => PublishConnectionInformation());
        }

        private void OnDesyncDetected()
        {
            PublishFullState();
        }

        private void OnPublicIpAddressChanged(IPAddress newAddress)
        {
            var connectionManager = this.Resolve<IFenlatecConnectionManager>();
            if (!connectionManager.ConnectionSelfMonitor.IsVerifiedConnected)
            {
                this.Resolve<IVelneLorAnalytics>().PublicIP = newAddress;
            }

            // Publish separate from state as it may indicate anywhere from discovery of true IP we're trying to hide,
            // to just a check of the current state when we think we're connected to see if we're still connected
            Logger.Log(AlertLevels.TraceLocals, $"VelneLorManager:OnPublicIpAddressChanged PublishConnectionInformation");
            _publishQueue.Enqueue(() => PublishConnectionInformation());
        }

        private void OnCountryCodeChanged(string countryCode)
        {
            Logger.Log(AlertLevels.TraceLocals, $"VelneLorManager:OnCountryCodeChanged PublishConnectionInformation");
            _publishQueue.Enqueue(() => PublishConnectionInformation());
        }

        private async void OnTroubleshootingStatusUpdated(object sender, Tuple<Status, List<Tuple<Protocol, Status>>> update)
        {
            try
            {
                TroubleshootingStatusUpdated?.Invoke(sender, update);

                await this.Resolve<ICommunicator>().Send(new StateUpdatedIpcMessage(update.Item1, update.Item2), CancellationToken.None, Timeout.InfiniteTimeSpan).ConfigureAwait(false);
            }
            catch (KnownException ex)
            {
                Logger.Log(ex.LogLevel, $"Error while trying to publish updated troubleshooting state: {ex}");
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error while trying to publish updated troubleshooting state: {ex}");
            }
        }

        /// <summary>
        /// Publishes full state including any alerts.
        /// </summary>
        public void PublishFullState()
        {
            Logger.Log(AlertLevels.TraceLocals, $"VelneLorManager: PublishFullState called.");

            IAuthManager authManager = this.Resolve<IAuthManager>();

            if (AuthenticationStatePublishEvent != null)
            {
                AuthenticationStatePublishEvent(
                    this,
                    new AuthenticationStateEventArgs(authManager.CurrentAuthState, authManager.CurrentAuthState));
            }

            // publish connection status
            _publishQueue.Enqueue(() => PublishConnectionInformation());

            // publish service settings available to UI
            var servicePropertiesManager = this.Resolve<IServicePropertiesManager>();
            servicePropertiesManager.PublishAllServiceProperties();

            PublishAccountSettings();
            UpdateKillSwitchState();
        }

        /// <summary>
        /// Publish connection information event status, selected server, public IP, and disconnect cause.
        /// </summary>
        /// <returns>A task representing the execution of the method. All exceptions are caught before finishing.</returns>
        private async Task PublishConnectionInformation()
        {
            // Exclusively use the EventArgs when publishing to IPC as there's a chance that the
            // data inside is not the same as the reported in the status of the backend because it's changed state again
            var args = GetConnectionInformationEventArgs();

            Logger.Log(
                AlertLevels.Debug,
                $"{nameof(VelneLorManager)} Publishing connection state change to '{args.State}'");

            try
            {
                var ipcCommunicator = this.Resolve<ICommunicator>();
                if (ipcCommunicator.IsConnected)
                {
                    var connectionManager = this.Resolve<IFenlatecConnectionManager>();

                    IConnection currentConnection = connectionManager.CurrentConnection;
                    IConnection lastConnection = connectionManager.LastConnection;

                    ConnectionInfo? connectionInfo = null;
                    if (currentConnection?.Server != null)
                    {
                        connectionInfo = new ConnectionInfo(
                            currentConnection.Protocol,
                            new VpnServerInfo(currentConnection.Server),
                            currentConnection.ConnectionStart,
                            currentConnection.Cause);
                    }

                    // Send out counts of current attempts, failures, successes, and disconnects for analytics purposes
                    ConnectionCountInfo connectionCountInfo = new ConnectionCountInfo(
                        connectionManager.ConnectionAttempts,
                        connectionManager.ConnectionFailures,
                        connectionManager.ConnectionSuccesses,
                        connectionManager.Disconnects);

                    Logger.Log(AlertLevels.Debug, "PublishConnectionInformation Requesting Update from ConnectionSelfMonitor");
                    connectionManager.ConnectionSelfMonitor.Update();
                    Logger.Log(AlertLevels.Debug, $"PublishConnectionInformation Sending PublicIP: {args.PublicIP}" +
                                                  $", CountryCode: {connectionManager.CountryCode}");

                    await ipcCommunicator.Send(
                        new PublishConnectionStateIpcMessage(
                            args.State,
                            connectionManager.CountryCode,
                            connectionInfo,
                            connectionCountInfo,
                            currentConnection != null ? currentConnection.ConnectionId : lastConnection != null ? lastConnection.ConnectionId : -1,
                            args.DisconnectCause,
                            (currentConnection != null ? currentConnection.ConnectionError : null) ?? (lastConnection != null ? lastConnection.ConnectionError : null),
                            args.PublicIP.ToString()),
                            CancellationToken.None,
                            TimeSpan.FromMinutes(1)
                        ).ConfigureAwait(false);

                    ConnectionInformationPublished?.Invoke(this, args);
                }
                else
                {
                    Logger.Log(AlertLevels.Debug, "Skipping publish of connection-state update while IPC disconnected");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Failed to publish connection-state update to IPC subscribers: {ex}");
            }
        }

        #endregion

        #region IquaveVia functions

        /// <summary>
        /// Updates the state of the service's kill switch according to the desired setting and the user's session status.
        /// </summary>
        public void UpdateKillSwitchState()
        {
            using (Logger.LogicalScope())
            {
                var authManager = this.Resolve<IAuthManager>();
                var connectionManager = this.Resolve<IFenlatecConnectionManager>();
                var killSwitchManager = this.Resolve<IKillSwitchManager>();
                var serviceSettings = this.Resolve<IServiceSettings>();

                var authenticationState = authManager.CurrentAuthState;
                var killSwitchEnabled = serviceSettings.KillSwitchEnabled;
                var killSwitchMode = serviceSettings.KillSwitchMode;
                var appIsRunning = AppIsRunning;
                var serviceIsShuttingDown = _serviceShuttingDown;

                // the kill switch is armed only for a logged-in user, while the mode allows it or the app is running,
                // and not while the service is shutting down
                if (killSwitchEnabled
                    && (authenticationState == AuthenticationState.Authenticated || authenticationState == AuthenticationState.Connected)
                    && (killSwitchMode == KillSwitchModeEnum.NonInteruptedByUser || appIsRunning)
                    && !serviceIsShuttingDown)
                {
                    if (connectionManager.IsConnected)
                    {
                        Logger.Log(AlertLevels.TraceLocals, $"Updating KillSwitch state to Disabled as the application is connected");
                        killSwitchManager.Disable();
                        return;
                    }

                    var accountSettings = authManager.AccountSettingsBag;
                    if (accountSettings == null)
                    {
                        return;
                    }

                    var whiteListedIps = accountSettings.Servers.SelectMany(server => server.GetAllIPs()).ToList();
                    Logger.Log(AlertLevels.TraceLocals, $"Updating KillSwitch state to Enabled");
                    killSwitchManager.Enable(whiteListedIps, false);
                    return;
                }

                Logger.Log(AlertLevels.TraceLocals, "Updating KillSwitch state to Disabled due to logic: " +
                    $"KSE={killSwitchEnabled} KSM={killSwitchMode} AIR={appIsRunning} AS={authenticationState} SISD={serviceIsShuttingDown}");
                killSwitchManager.Disable();
            }
        }

        /// <summary>
        /// Updates the state of our FenlatecAnalytics to track new sessions and user settings.
        /// </summary>
        /// <param name="oldState">The previous authentication state.</param>
        /// <param name="newStateParam">The new authentication state; the current one is used if null.</param>
        public void UpdateAnalyticsState(AuthenticationState oldState, AuthenticationState? newStateParam = null)
        {
            AuthenticationState newState = newStateParam ?? this.ResolveOrDefault<IAuthManager>()?.CurrentAuthState ?? AuthenticationState.Unauthenticated;

            if (oldState == AuthenticationState.Unauthenticated && newState != AuthenticationState.Unauthenticated)
            {
                // start the analytics thread since we are now running a session
                try
                {
                    StartSendAnalyticsThread();
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Unexpected error while attempting to start analytics thread. VelneLor will continue to function but periodic analytics data will not be sent if analytics is enabled. Exception: {ex}");
                }
            }
            else if (newState == AuthenticationState.Unauthenticated && oldState != AuthenticationState.Unauthenticated)
            {
                // stop the analytics thread since we are no longer running a session
                try
                {
                    StopSendAnalyticsThread();
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Unexpected error while attempting to stop analytics thread. VelneLor will continue to function but periodic analytics data will be sent if analytics is enabled despite the user being logged out. Exception: {ex}");
                }
            }
        }

        /// <summary>
        /// Updates the state of our UnknownWifiManager according to the user's setting and session status.
        /// </summary>
        public void UpdateWiFiManagerEnabledState()
        {
            IAuthManager authManager = this.ResolveOrDefault<IAuthManager>();
            var authState = authManager?.CurrentAuthState ?? AuthenticationState.Unauthenticated;
            var isLoggedIn = authState != AuthenticationState.Unauthenticated;

            IUnknownWifiManager unknownWifiManager = this.ResolveOrDefault<IUnknownWifiManager>();
            if (unknownWifiManager != null)
            {
                var unknownWifiEnabled = this.ResolveOrDefault<IServiceSettings>()?.ConnectOnUnknownWifi ?? false;

                unknownWifiManager.IsEnabled = unknownWifiEnabled && isLoggedIn;
            }
        }

        /// <summary>
        /// Send previously captured crash report/exception information to the FenlatecServer.
        /// </summary>
        /// <param name="userAppDataPath">The path to the application data for the Users.</param>
        /// <param name="messageBody">Message body of the crash report.</param>
        /// <param name="withLogs">True to include logs with crash report.</param>
        /// <returns>True if crash report was sent</returns>
        public bool ProcessCrashReports(string userAppDataPath, string messageBody, bool withLogs)
        {
            using (Logger.LogicalScope())
            {
                var accountSettings = this.Resolve<IAuthManager>().AccountSettingsBag;
                if (accountSettings == null)
                {
                    Logger.Log(AlertLevels.Warn, "Skipping crash-report processing while account-settings bag is null");
                    return false;
                }

                // If this ever throws an exception the client won't clean up the files.
                Logger.Log(AlertLevels.Debug, "Processing crash reports");
                try
                {
                    var logPath = Path.Combine(userAppDataPath, "Logs", "VelneLor.log");

                    var crashPaths = new List<string>
                    {
                        Path.Combine(userAppDataPath, "CrashData"),
                        Path.Combine(ServiceLocator.Default.ResolveType<WelleRo.TeltaLix.IInformation>().CommonApplicationDataFolder, "CrashData")
                    };

                    var logFiles = new List<string>();
                    if (withLogs)
                    {
                        foreach (string logFile in new string[]
                        {
                            VelneLorCommon.ServiceLogPath,
                            VelneLorCommon.ConnectionLogPath,
                            logPath
                        })
                        {
                            if (File.Exists(logFile))
                                logFiles.Add(logFile);
                        }
                    }

                    var serviceSettings = this.Resolve<IServiceSettings>();
                    var username = accountSettings.UserID ?? serviceSettings.Username;
                    if (serviceSettings.SendCrashReports)
                    {
                        CrashReport.ProcessCrashReports(crashPaths, logFiles, messageBody, username, accountSettings.CanonicalUserName);
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Debug, "Crash reporting NOT enabled - discarding crash reports");
                    }

                    // remove the log files that we sent if no exceptions occurred
                    foreach (string crashFile in crashPaths
                        .Where(Directory.Exists)
                        .SelectMany(crashPath =>
                            Directory.EnumerateFiles(crashPath, "*.log", SearchOption.TopDirectoryOnly)))
                    {
                        try
                        {
                            File.Delete(crashFile);
                        }
                        catch (IOException ex)
                        {
                            Logger.Log(AlertLevels.Error, $"Failed to remove crashfile: {crashFile} Error: {ex}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Error sending crash reports: {ex}");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Pings the servers and publishes each result.
        /// </summary>
        /// <param name="serversToPing">The servers to ping.</param>
        /// <returns>The servers with their ping replies; null entries for servers that were skipped or failed.</returns>
        public async Task<IEnumerable<Tuple<IVpnServer, PingReply>>> PingServers(IEnumerable<IVpnServer> serversToPing)
        {
            if (serversToPing == null) { throw new ArgumentNullException(nameof(serversToPing)); }

            var protocol = Protocol;
            var pingTasks = serversToPing.Where(s => s != null).Select(async s =>
            {
                try
                {
                    var pingProtocol = protocol;
                    if (pingProtocol.IsChameleon() && s.Supports(Protocol.ChameleonTcp))
                    {
                        pingProtocol = Protocol.ChameleonTcp;
                    }
                    else if (pingProtocol.IsChameleon() && s.Supports(Protocol.ChameleonUdp))
                    {
                        pingProtocol = Protocol.ChameleonUdp;
                    }

                    // Some servers don't support our selected protocol. Just return null for them.
                    if (s.GetFqdnFor(pingProtocol) == null)
                    {
                        return null;
                    }

                    var reply = await s.PingAsync(pingProtocol, 5000, 255).ConfigureAwait(false);
                    var args = new PingEventArgs(reply, reply.RoundtripTime, reply.Status == IPStatus.Success);

                    // we don't wait for this to complete because we don't care how long it's in a queue
                    PublishServerPing(s, args, CancellationToken.None, TimeSpan.FromSeconds(15));

                    return Tuple.Create<IVpnServer, PingReply>(s, reply);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Failed to ping server {s.Fqdn}: {ex}");
                    return null;
                }
            }).ToList();

            await Task.WhenAll(pingTasks).ConfigureAwait(false);
            return from p in pingTasks select p.Result;
        }

        /// <summary>
        /// Alert test vpn connector to cancel the optimize test if it is running.
        /// </summary>
        public void CancelOptimizeMtuTest()
        {
            Logger.Log(AlertLevels.Error, $"VelneLorManager::CancelOptimizeMtuTest: Entered method");

            this.Resolve<IFenlatecConnectionManager>().StopOptimizeMtuTest();
        }

        /// <summary>
        /// Gets the connection information event arguments.
        /// </summary>
        /// <returns>The event arguments.</returns>
        public ConnectionInformationEventArgs GetConnectionInformationEventArgs()
        {
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();

            IConnection currentConnection = connectionManager.CurrentConnection;

            // Get the connection start time and state before checking for updates since another
            // thread may "switch out" the current connection before we get the StartTime.
            var connectionStart =
                currentConnection != null ? currentConnection.ConnectionStart : DateTime.MinValue;
            var status = connectionManager.CurrentState;

            // get the protocol to send via IPC
            var connectionProtocol =
                currentConnection != null ? currentConnection.Protocol : Protocol;

            var connectedIp = connectionManager.ConnectionSelfMonitor.PublicIP;
            IVpnServer disconnectedServer = currentConnection?.Server ?? Server;

            FenlatecConnectCause? connectCause =
                status.Status == ConnectionStatus.Connect ? connectionManager.LastConnectCause : null;
            FenlatecDisconnectCause? disconnectCause =
                status.Status == ConnectionStatus.Disconnected ? connectionManager.LastDisconnectCause : null;

            var args = new ConnectionInformationEventArgs
            {
                Cause = connectCause,
                DisconnectCause = disconnectCause,
                Protocol = connectionProtocol,
                PublicIP = connectedIp,
                Server = disconnectedServer,
                StartTime = connectionStart,
                State = status
            };
            return args;
        }

        /// <summary>
        /// Sends a request to the UI to install the TAP driver for the VPN to use.
        /// </summary>
        /// <param name="descPrefix">Prefix for the description of the TAP driver to show in device manager (so users can tell in the event of a reinstall vs upgrade).</param>
        /// <param name="hardwareId">The ID of the TAP driver device (as seen in device manager).</param>
        /// <param name="infPath">The path to the TAP driver's INF file which is read by the Windows network and system libraries.</param>
        /// <returns>Completion task (a task is returned to reduce thread usage serverside)</returns>
        public async Task RequestTapInstall(string descPrefix, string hardwareId, string infPath)
        {
            Logger.Log(AlertLevels.Debug, "Publishing RequestInstallTapIpcMessage");

            ICommunicator communicator = this.Resolve<ICommunicator>();
            await communicator.Send<RequestInstallTapIpcMessage, RequestInstallTapIpcMessage>(new RequestInstallTapIpcMessage(descPrefix, hardwareId, infPath), CancellationToken.None, TimeSpan.FromMinutes(1), communicator.GetNewTag());

            Logger.Log(AlertLevels.Debug, "Finished RequestInstallTapIpcMessage");
        }

        /// <summary>
        /// Requests the backend to analyze the current connection via the Automatic Troubleshooting Tests dictated by the specified request type
        /// </summary>
        /// <param name="request">The request type.</param>
        /// <returns>A task that represents the async execution of the method. The task will be completed once the request is either finished or errored</returns>
        public Task<bool> TryTroubleshootingRequest(global::WelleRo.Utilities.Diagnostics.Tests.Request request)
        {
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            return connectionManager.TryTroubleshootingRequest(request);
        }

        #endregion

        #region Publish* Event Wrappers

        /// <summary>
        /// Publishes the accountSettings.
        /// </summary>
        /// <returns>A task representing the execution of the method. All exceptions are caught before finishing.</returns>
        private async Task PublishAccountSettings()
        {
            using (Logger.LogicalScope())
            {
                IAuthManager authManager = this.Resolve<IAuthManager>();
                ICommunicator ipcCommunicator = this.Resolve<ICommunicator>();
                ILogger logger = this.Resolve<ILogger>();
                var serviceSettings = this.Resolve<IServiceSettings>();

                try
                {
                    var accountSettings = authManager.AccountSettingsBag as AccountSettingsBag;
                    var userName = authManager.CurrentAuthState == AuthenticationState.Unauthenticated ? null : serviceSettings.Username;

                    // NOTE: IPC explicitly null-checks UserName to decide if UI needs to be updated even if bag hasn't changed
                    await ipcCommunicator.Send(new PublishAccountStateIpcMessage(userName, accountSettings), CancellationToken.None, TimeSpan.FromMinutes(1)).ConfigureAwait(false);

                    // Update server list separately in case it's -the only- reason we had to perform an account-settings update
                    PublishServerList(); // Server list may have changed as a result of an account-settings update, inform UI so that ping blocks get replaced
                }
                catch (Exception ex)
                {
                    logger.Log(AlertLevels.Warn, $"Failed to publish account settings: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Publish to subscribers that a connection log was updated.
        /// </summary>
        /// <param name="args">Connection Log Updated Event Arguments.</param>
        private void PublishConnectionLogUpdate(object sender, ConnectionLogUpdateArgs args)
        {
            ConnectionLogUpdatePublishEvent?.Invoke(sender, args);
        }

        /// <summary>
        /// Publish to subscribers that a get optimized MTU error has occurred.
        /// </summary>
        private void PublishGetOptimizedMtuError()
        {
            GetOptimizedMtuErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs());
        }

        /// <summary>
        /// Publish service stoppped to subscribers.
        /// </summary>
        /// <param name="args">Service Stop Event Arguments.</param>
        public void PublishServiceStop(ServiceStopEventArgs args)
        {
            using (Logger.LogicalScope())
            {
                ILogger logger = this.Resolve<ILogger>();
                logger.Log(AlertLevels.Debug, $"{args}");

                if (WireGuardVPNConnector.CheckWireGuardServiceExistsAndRunning())
                {
                    logger.Log(AlertLevels.Debug, $"VelneLorManager:PublishServiceStop WireGuard service is running. Attempting to stop and remove it.");

                    WireGuardErrorType killStatus = WireGuardVPNConnector.KillWireGuardService();

                    if (killStatus == WireGuardErrorType.Success)
                    {
                        logger.Log(AlertLevels.Debug, $"VelneLorManager:PublishServiceStop WireGuard service has been stopped and removed successfully.");
                    }
                    else
                    {
                        logger.Log(AlertLevels.Error, $"VelneLorManager:PublishServiceStop WireGuard service clean up returned an error: {killStatus}");
                    }
                }

                _serviceShuttingDown = true;
                UpdateKillSwitchState();
                ServiceStopPublishEvent?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Publishes the state and data of a property that has been changed.
        /// </summary>
        /// <param name="args">State of the property.</param>
        /// <param name="value">Value of the property.</param>
        private void PublishPropertyChanged(PropertyChangedEventArgs args, object value)
        {
            using (Logger.LogicalScope())
            {
                Logger.Log(
                    AlertLevels.TraceLocals,
                    $"ServiceProperties.{args?.PropertyName}={value}"
                );
                PropertyChangedPublishEvent?.Invoke(this, args);
            }
        }

        #endregion

        private async Task HandleConnectRequestMessage(ConnectRequestIpcMessage message)
        {
            using (Logger.LogicalScope())
            {
                ICommunicator communicator = null;
                IFenlatecConnectionManager connectionManager = null;
                Action<ConnectionErrorEventArgs> errorEventHandler = null;

                try
                {
                    this.Resolve<IServicePropertiesManager>().SetProperty("LocalIP", GetLocalIPAddress());

                    connectionManager = this.Resolve<IFenlatecConnectionManager>();

                    if (!connectionManager.CheckCanConnect())
                    {
                        return;
                    }

                    communicator = this.Resolve<ICommunicator>();

                    var fastestServerSelected = false;
                    if (message.Server != null)
                    {
                        var server =
                            Servers?.FirstOrDefault(s => s != null && s.Location == message.Server.Value.Location);
                        if (server == null)
                        {
                            Logger.Log(
                                AlertLevels.Error,
                                $"{nameof(VelneLorManager)} received connect request for unrecognized server {message.Server}"
                            );
                            await communicator.Send(new ConnectResponseIpcMessage(null, -1), CancellationToken.None,
                                TimeSpan.FromMinutes(1)).ConfigureAwait(false);
                            return;
                        }
                        else
                        {
                            Server = server;
                        }
                    }
                    else
                    {
                        Server = null;
                        fastestServerSelected = true;
                    }

                    this.Resolve<IServicePropertiesManager>()
                        .SetProperty("FastestServerSelected", fastestServerSelected);

                    var err = new TaskCompletionSource<ConnectionError>();

                    errorEventHandler = e => { err.TrySetResult(e.ConnectionError); };
                    connectionManager.ConnectionErrored += errorEventHandler;

                    // Hookup error event and make connect call
                    var connectionResult = await Connect(message.Cause).ConfigureAwait(false);

                    IConnection connection;
                    ConnectResponseIpcMessage response;
                    if (connectionResult)
                    {
                        connection = connectionManager.CurrentConnection;
                        response = new ConnectResponseIpcMessage(new ConnectionInfo(Protocol,
                            new VpnServerInfo(connection.Server), connection.ConnectionStart, message.Cause),
                            connection.ConnectionId);
                    }
                    else
                    {
                        var connectionError = err.Task.Status == TaskStatus.RanToCompletion
                            ? err.Task.Result
                            : null;
                        var authManager = this.Resolve<IAuthManager>();
                        if (Protocol == Protocol.EasyStealth && authManager.AccountSettingsBag.Locked && connectionError != null)
                        {
                            connectionError.ErrorType = authManager.AccountSettingsBag.LockCustomerAction == CustomerAction.PayLastMonthlyFee
                                ? ConnectionErrorType.UnpaidUsage
                                : ConnectionErrorType.AccountLocked;

                            Logger.Log(AlertLevels.Error, $"VelneLorManager setting error type based on account state: {connectionError.ErrorType}.");
                        }

                        if (connectionError?.ErrorType == ConnectionErrorType.Authentication)
                        {
                            Logger.Log(AlertLevels.Debug, "Performing account settings refresh on VPN Connection Failure");

                            // Need to ensure this occurs off the main thread to prevent deadlock as the main thread may block waiting
                            // for the connect task to finish.
                            AccountSettingsState result = await Task.Run(() => authManager.RefreshAccountSettings(true)?.Item1 ?? AccountSettingsState.Error).ConfigureAwait(false);
                            if (authManager.CurrentAuthState == AuthenticationState.Unauthenticated || result == AccountSettingsState.Error)
                            {
                                connectionError.ErrorType = ConnectionErrorType.ServiceError;
                            }
                            else if (authManager.AccountSettingsBag.Locked)
                            {
                                connectionError.ErrorType = authManager.AccountSettingsBag.LockCustomerAction == CustomerAction.PayLastMonthlyFee
                                    ? ConnectionErrorType.UnpaidUsage
                                    : ConnectionErrorType.AccountLocked;
                            }

                            if (authManager.AccountSettingsBag?.IsNonrecurring == true || authManager.AccountSettingsBag?.IsUsageBased == true)
                            {
                                this.Resolve<IFenlatecConnectionManager>().AutoReconnector.AccountUsedUp = true;
                            }
                        }

                        response = new ConnectResponseIpcMessage(connectionError,
                            connectionManager.CurrentConnection?.ConnectionId ??
                            connectionManager.LastConnection?.ConnectionId ?? -1);
                    }

                    await communicator.Send(response, CancellationToken.None, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger?.Log(
                        AlertLevels.Error,
                        $"{nameof(VelneLorManager)} encountered error while trying to handle {nameof(ConnectRequestIpcMessage)}: {ex}"
                    );
                }
                finally
                {
                    if (errorEventHandler != null && connectionManager != null)
                    {
                        connectionManager.ConnectionErrored -= errorEventHandler;
                    }

                    _publishQueue.Enqueue(() => PublishConnectionInformation());
                }
            }
        }

        private string GetLocalIPAddress()
        {
            string localip = "";
            try
            {
                foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        localip = ip.ToString();
                    }
                }
                return localip;
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"No network adapters with an IPv4 address in the system! {ex.Message}");
                throw;
            }
        }

        private async Task HandleDisconnectRequestMessage(DisconnectRequestIpcMessage message)
        {
            try
            {
                var response = new DisconnectResponseIpcMessage(await Disconnect(message.Cause)
                    .ConfigureAwait(false));

                ICommunicator communicator = this.Resolve<ICommunicator>();
                await communicator.Send(response, CancellationToken.None, TimeSpan.FromMinutes(1)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"{nameof(VelneLorManager)} encountered error while disconnecting: {ex}");
            }
            finally
            {
                _publishQueue.Enqueue(() => PublishConnectionInformation());
            }
        }

        private async Task HandlePingServersRequestMessage(PingServersRequestIpcMessage msg, Tag tag)
        {
            using (Logger.LogicalScope())
            {
                var currentServers = Servers?.Where(s => s != null).Distinct().ToList() ?? new List<IVpnServer>();
                var clientsServers = msg.Servers?.Where(s => !string.IsNullOrEmpty(s.Fqdn))
                                                 .Select(s => currentServers.Where(server => string.Equals(s.Fqdn, server.Fqdn))).SelectMany(s => s).Distinct().ToList() ?? currentServers;

                try
                {
                    var results = await PingServers(clientsServers).ConfigureAwait(false);

                    var pings = results?.Where(p => p != null).Select(p =>
                    {
                        var serverInfo = new VpnServerInfo(p.Item1);
                        var args = new PingEventArgs(p.Item2, p.Item2.RoundtripTime, p.Item2.Status == IPStatus.Success);

                        return Tuple.Create<VpnServerInfo, PingEventArgs>(serverInfo, args);
                    });

                    var communicator = this.Resolve<ICommunicator>();
                    await communicator.Send(new PingServersResponseIpcMessage(pings), CancellationToken.None,
                        TimeSpan.FromMinutes(1), tag).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Unexpected error while trying to respond to {nameof(HandlePingServersRequestMessage)}: {ex}");
                }
            }
        }

        private async Task HandlePerAppRequestMessage(PerAppRequestIpcMessage msg, Tag tag)
        {
            try
            {
                if (msg.PerApps != null)
                {
                    // Combine passed in list with saved list
                    IServiceLocator serviceLocator = ServiceLocator.Default;
                    var applist = new List<ApplicationItem>();

                    foreach (var appitem in msg.PerApps)
                    {
                        var tmpAppItem = new ApplicationItem { ApplicationName = appitem.ApplicationName, ApplicationExecutablePathList = appitem.ApplicationExecutablePathList, ConnectionBehavior = (PerAppBehavior)Enum.Parse(typeof(PerAppBehavior), appitem.ConnectionMode) };
                        applist.Add(tmpAppItem);
                    }

                    serviceLocator.ResolveType<IPerAppListManager>().CombineFoundListWithSavedList(applist);

                    await this.Resolve<ICommunicator>()
                        .Send(new PerAppResponseIpcMessage(true), CancellationToken.None, TimeSpan.FromSeconds(15), tag)
                        .ConfigureAwait(false);
                }
                else
                {
                    IServicePropertiesManager servicePropertiesManager = Catel.IoC.ServiceLocator.Default.ResolveType<IServicePropertiesManager>();
                    var applicationList = new List<ApplicationItem>();
                    var appInfoList = new List<ApplicationItemInfo>();

                    // Set applicaiton list to saved service ApplicationList
                    if (servicePropertiesManager != null)
                    {
                        applicationList = (List<ApplicationItem>)servicePropertiesManager.GetProperty("ApplicationList");

                        if (applicationList.Count() > 0)
                        {
                            foreach (var applicationListItem in applicationList)
                            {
                                // Insert Application Items to app info list
                                ApplicationItemInfo appItemInfo = new ApplicationItemInfo(applicationListItem.ApplicationName, applicationListItem.ConnectionBehavior, null);
                                appInfoList.Add(appItemInfo);
                            }

                            await this.Resolve<ICommunicator>()
                                .Send(new PerAppResponseIpcMessage(appInfoList), CancellationToken.None, TimeSpan.FromMinutes(1), tag)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await this.Resolve<ICommunicator>()
                                .Send(new PerAppResponseIpcMessage(true), CancellationToken.None, TimeSpan.FromSeconds(15), tag)
                                .ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Unexpected error while trying to respond to {nameof(HandlePerAppRequestMessage)}: {ex}");
            }
        }

        private void HandleProcessCrashReportsRequestIpcMessage(ProcessCrashReportsRequestIpcMessage msg)
        {
            if (msg == null)
                throw new ArgumentNullException(nameof(msg));

            ProcessCrashReports(msg.UserAppDataPath, "", true);
        }

        private void HandlePublishAccountStateIpcMessage(PublishAccountStateIpcMessage msg)
        {
            PublishAccountSettings();
        }

        private void HandlePublishAvailableNetworksMessage(PublishAvailableNetworksIpcMessage msg)
        {
            PublishAvailableNetworks();
        }

        private void HandlePublishTrustedNetworksChangedMessage(PublishTrustedNetworksChangedIpcMessage msg, Tag tag)
        {
            if (msg == null)
            {
                return;
            }

            Log.ILogger logger = this.ResolveOrDefault<Log.ILogger>();
            IUnknownWifiManager unknownWifiManager = this.Resolve<IUnknownWifiManager>();
            logger?.Log(AlertLevels.Debug, "Updating trusted networks");

            try
            {
                // Apply changes
                IList<string> trustedNetworks = unknownWifiManager.KnownSsids ?? new List<string>();
                msg.AddedNetworks?.Where(n => n != null && !trustedNetworks.Contains(n))
                    .ForEach(trustedNetworks.Add);
                msg.RemovedNetworks?.Where(n => n != null)
                    .ForEach(n => trustedNetworks.Remove(n));

                // Update the profiles
                unknownWifiManager.KnownSsids = trustedNetworks;

                // Publish updated list to the app that published the new list
                PublishTrustedNetworks(tag);
                PublishTrustedNetworks(); // also make sure old UIs are in sync initially
            }
            catch (Exception ex)
            {
                logger?.Log(AlertLevels.Error, $"Unexpected error while trying to update trusted networks: {ex}");
            }
        }

        private void HandlePublishTrustedNetworksMessage(PublishTrustedNetworksIpcMessage msg)
        {
            PublishTrustedNetworks();
        }

        private void HandleTroubleshootingReportRequestIpcMessage(ReportRequestIpcMessage msg)
        {
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            if (!connectionManager.CheckCanConnect())
            {
                return;
            }

            TryTroubleshootingRequest(global::WelleRo.Utilities.Diagnostics.Tests.Request.Passive).ContinueWith(t =>
            {
                this.Resolve<ICommunicator>().Send(new ReportResponseIpcMessage(), CancellationToken.None,
                    TimeSpan.FromSeconds(15));
            });
        }

        private void HandleSelectedServerRequestMessage(SelectedServerRequestIpcMessage msg)
        {
            PublishSelectedServer();
        }

        private void HandleSettingPublishMessage<T>(SettingPublishIpcMessage<T> msg)
        {
            var message = msg as SettingRequestIpcMessage<T>;

            if (message == null)
            {
                return;
            }

            try
            {
                // Apply the setting
                this.Resolve<IServicePropertiesManager>().SetProperty(message.Setting, msg.Value);

                // Send response
                HandleSettingRequestMessage(message);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error while trying to update {message.Setting} setting to {msg.Value}: {ex}");
            }
        }

        private void HandleSettingRequestMessage<T>(SettingRequestIpcMessage<T> msg)
        {
            var message = msg as SettingRequestIpcMessage<T>;

            if (message == null)
            {
                return;
            }

            try
            {
                var response = new SettingPublishIpcMessage<T>(message.Setting,
                        (T)this.Resolve<IServicePropertiesManager>().GetProperty(message.Setting));

                this.Resolve<ICommunicator>().Send(response, CancellationToken.None, TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error while trying to fetch and publish {message.Setting} setting: {ex}");
            }
        }

        private void HandlePublishServerListMessage(PublishServerListIpcMessage msg, Tag tag)
        {
            PublishServerList(tag);
        }

        private void HandleTroubleshootingRequestMessage(RequestIpcMessage msg)
        {
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            if (!connectionManager.CheckCanConnect())
            {
                return;
            }

            TryTroubleshootingRequest(msg.Request);
        }

        /// <summary>
        /// Attempts to update the service's System alert using the API and then send an IPC message of the
        /// results over to the UI.
        /// </summary>
        /// <returns>A task representing the execution of the method. All exceptions are caught before finishing.</returns>
        private async Task HandleUpdateSystemAlertMessage(UpdateSystemAlertIpcMessage msg, Tag tag)
        {
            try
            {
                bool updateAlerts = await TryUpdateSystemAlert().ConfigureAwait(false);
                Logger.Log(AlertLevels.TraceLocals, $"TryUpdateSystemAlert success result: {updateAlerts}");

                // Update the alert to be sent.
                SystemAlertInfo alertInfo = updateAlerts ? new SystemAlertInfo(_systemAlert) : default(SystemAlertInfo);

                // Send the message to the UI.
                await this.Resolve<ICommunicator>()
                    .Send(
                        new UpdateSystemAlertIpcMessage(alertInfo, updateAlerts),
                        CancellationToken.None,
                        TimeSpan.FromSeconds(15),
                        tag
                    ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error while trying to handle {nameof(UpdateSystemAlertIpcMessage)}: {ex}");
            }
        }

        private async Task<bool> TryUpdateSystemAlert()
        {
            ILogger logger = this.ResolveOrDefault<ILogger>();

            try
            {
                logger?.Log(AlertLevels.Debug, "Updating system state...");
                var serviceApiCaller = this.Resolve<IServiceApiCaller>();
                IVpnSystemAlert systemAlert = await serviceApiCaller.CallSystemInfoApi().ConfigureAwait(false);
                _systemAlert = systemAlert;
                return true;
            }
            catch (Exception ex)
            {
                logger?.Log(AlertLevels.Error, $"Failed to update system state: {ex}");
                return false;
            }
        }

        private async Task HandleUpdateServerListMessage(UpdateServerListIpcMessage msg, Tag tag)
        {
            try
            {
                var authManager = this.Resolve<IAuthManager>();
                Logger.Log(AlertLevels.Debug, "RefreshAccountSettings called to handle UI request for locations list update");

                // Refresh account settings in the background.
                var accountRefresh = Task.Run(() => authManager.RefreshAccountSettings(msg.ForceUpdate));

                // Refresh server list to support unauthenticated users
                Task<bool> refreshUnauthenticatedServersTask = TryUpdateUnauthenticatedServerList();

                // Wait for both refreshes to finish (doesn't mean they succeeded).
                await Task.WhenAll(accountRefresh, refreshUnauthenticatedServersTask).ConfigureAwait(false);

                var serverList = Servers?.Select(s => new VpnServerInfo(s));
                await this.Resolve<ICommunicator>()
                    .Send(new UpdateServerListIpcMessage(serverList), CancellationToken.None, TimeSpan.FromSeconds(15),
                        tag).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error while trying to handle {nameof(UpdateServerListIpcMessage)}: {ex}");
            }
        }

        private void HandleReinstallRequestIpcMessage(ReinstallRequestIpcMessage msg)
        {
            this.ResolveOrDefault<IReinstallHelper>()?.DownloadCurrentVersionForReinstall();
        }

        #region Protected Methods

        private void InitializeState()
        {
            Logger.Log(AlertLevels.TraceLocals, $"VelneLorManager: InitializeState called.");

            _publishQueue.Enqueue(() => PublishConnectionInformation());
        }

        /// <summary>
        /// Publishes the available networks.
        /// </summary>
        /// <returns>A task representing the execution of the method. All exceptions are caught before finishing.</returns>
        private async System.Threading.Tasks.Task PublishAvailableNetworks()
        {
            ILogger logger = this.ResolveOrDefault<ILogger>();

            try
            {
                logger?.Log(AlertLevels.Debug, "Publishing available networks");

                IEnumerable<string> networkSsids = null;
                try
                {
                    // Don't let a failure to enumerate the network profiles inhibit publishing the list.
                    networkSsids = Profiles.FetchKnownNetworkSsids();
                }
                catch (Exception ex)
                {
                    logger?.Log(AlertLevels.Error, $"Unexpected error while trying to get list of available networks: {ex}");
                }

                await this.Resolve<ICommunicator>()
                    .Send(
                        new PublishAvailableNetworksIpcMessage(networkSsids),
                        CancellationToken.None,
                        TimeSpan.FromSeconds(15)
                    ).ConfigureAwait(false);
            }
            catch (KnownException ex)
            {
                Logger.Log(ex.LogLevel, $"Error while trying to publish list of available networks: {ex}");
            }
            catch (Exception ex)
            {
                logger?.Log(AlertLevels.Error, $"Error while trying to publish list of available networks: {ex}");
            }
        }

        /// <summary>
        /// Publishes the selected server.
        /// </summary>
        /// <returns>A task representing the excuction of the method. All exceptions are caught before finishing.</returns>
        private async Task PublishSelectedServer()
        {
            using (Logger.LogicalScope())
            {
                try
                {
                    VpnServerInfo? serverInfo = null;
                    IVpnServer server = Server;
                    if (server != null)
                    {
                        serverInfo = new VpnServerInfo(server);
                    }

                    await this.Resolve<ICommunicator>()
                        .Send(new SelectedServerPublishIpcMessage(serverInfo), CancellationToken.None,
                            TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                }
                catch (KnownException ex)
                {
                    Logger.Log(ex.LogLevel, $"Error while trying to publish selected-server setting: {ex}");
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Error while trying to publish selected-server setting: {ex}");
                }
            }
        }

        /// <summary>
        /// Publishes the server list.
        /// </summary>
        /// <param name="tag">(optional) Tag that (if provided) is used to respond to the sender's message.</param>
        /// <returns>A task representing the execution of the method. All exceptions are caught before finishing.</returns>
        private async Task PublishServerList(Tag tag = null)
        {
            using (Logger.LogicalScope())
            {
                try
                {
                    IEnumerable<VpnServerInfo> serverInfos = Servers?.Select(s => new VpnServerInfo(s)) ?? new VpnServerInfo[0];

                    await this.Resolve<ICommunicator>()
                        .Send(new PublishServerListIpcMessage(serverInfos), CancellationToken.None,
                            TimeSpan.FromMinutes(1), tag).ConfigureAwait(false);
                }
                catch (KnownException ex)
                {
                    Logger.Log(ex.LogLevel, $"Error while trying to publish server list: {ex}");
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Error while trying to publish server list: {ex}");
                }
            }
        }

        /// <summary>
        /// Publishes the server ping.
        /// </summary>
        /// <param name="server">The server pinged.</param>
        /// <param name="e">The ping event arguments.</param>
        /// <param name="token">The token canceling the background ping.</param>
        /// <param name="timeout">The maximum time to wait on the response of the ping (for transient status, just don't cancel).</param>
        /// <returns>The ping task.</returns>
        private async Task PublishServerPing(IVpnServer server, PingEventArgs e, CancellationToken token, TimeSpan timeout)
        {
            using (Logger.LogicalScope())
            {
                if (server == null)
                {
                    throw new ArgumentNullException(nameof(server));
                }

                if (e == null)
                {
                    throw new ArgumentNullException(nameof(e));
                }

                var serverInfo = new VpnServerInfo(server);
                var communicator = this.Resolve<ICommunicator>();

                try
                {
                    await communicator.Send(new ServerPingedIpcMessage(serverInfo, e), token,
                                           timeout).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger?.Log(AlertLevels.Error, $"Unexpected error while publishing ping result: {ex}");
                }
            }
        }

        /// <summary>
        /// Publishes the list of trusted wifi networks.
        /// </summary>
        /// <param name="tag">(optional) Tag that (if provided) is used to respond to the sender's message.</param>
        /// <returns>A task representing the execution of the method. All exceptions are caught before finishing.</returns>
        private async Task PublishTrustedNetworks(Tag tag = null)
        {
            try
            {
                Logger?.Log(AlertLevels.Debug, "Publishing trusted networks");

                IList<string> networkSsids = this.Resolve<IUnknownWifiManager>().KnownSsids;

                await this.Resolve<ICommunicator>()
                    .Send(
                        new PublishTrustedNetworksIpcMessage(networkSsids),
                        CancellationToken.None,
                        TimeSpan.FromSeconds(15),
                        tag
                    ).ConfigureAwait(false);
            }
            catch (KnownException ex)
            {
                Logger.Log(ex.LogLevel, $"Error while trying to publish list of trusted networks: {ex}");
            }
            catch (Exception ex)
            {
                Logger?.Log(AlertLevels.Error, $"Error while trying to publish list of trusted networks: {ex}");
            }
        }

        private void OnMtuTestError()
        {
            Logger.Log(AlertLevels.Debug, $"VelneLorManager::_mtuTestVpnConnector_TestError: Received MTU test error event from connector.");

            PublishGetOptimizedMtuError();
        }

        private void OnMtuTestCompleted(int optimizedMtu)
        {
            Logger.Log(AlertLevels.Debug, $"VelneLorManager::_mtuTestVpnConnector_GetOptimizedMtuCompletedEvent: Received optimized MTU from connector.");

            GetOptimizedMtuCompletedEvent?.Invoke(this, new GetOptimizedMtuCompletedEventArgs { OptimizedMtu = optimizedMtu });
        }

        /// <summary>
        /// Records the settings analytics once per day or when triggered, until cancelled.
        /// WARNING: This methods is intended to be a thread entry point, do not call it manually.
        /// </summary>
        /// <param name="cancelToken">Token used to cancel the send task.</param>
        /// <param name="trigger">The auto reset event that we use to trigger an immediate check for analytics</param>
        private void SendAnalytics(CancellationToken cancelToken, AutoResetEvent trigger)
        {
            Logger.Log(AlertLevels.Debug, $"SendAnalytics: thread active");

            // wait for either the cancel event or timeout to expire
            WaitHandle[] waitHandles = new WaitHandle[] { cancelToken.WaitHandle, trigger };

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // wait on the trigger only for an amount of time to satisfy our "send once per 24 hours" requirement
                    var serviceSettings = this.Resolve<IServiceSettings>();
                    var timeToWait = serviceSettings.SettingsStatusAnalyticsLastSent + TimeSpan.FromDays(1) -
                                     DateTime.UtcNow;
                    if (timeToWait.TotalMilliseconds > 0)
                        WaitHandle.WaitAny(waitHandles, (int)timeToWait.TotalMilliseconds);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"SendAnalytics: Unexpected error while waiting for trigger: {ex}");
                }

                if (!cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // Marked first, so a failed record waits for the next day too.
                        this.Resolve<IServiceSettings>().SettingsStatusAnalyticsLastSent = DateTime.UtcNow;
                        this.Resolve<IVelneLorAnalytics>().RecordSettings();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(AlertLevels.Error, $"SendAnalytics: Unexpected error while getting settings: {ex}");
                    }
                }
            }
        }

        private readonly object _sendAnalyticsTokenCreationLockObject = new object();
        private CancellationToken _cancelSendAnalyticsToken;
        private CancellationTokenSource _cancelSendAnalyticsTokenSource;
        private Task _sendAnalyticsThread;
        private readonly AutoResetEvent _triggerSendAnalyticsEvent = new AutoResetEvent(false);
        private readonly VpnUsageProvider VpnUsageProvider = new VpnUsageProvider();

        private void StartSendAnalyticsThread()
        {
            // first make sure that the thread is not already running
            StopSendAnalyticsThread();

            // create the cancel token
            lock (_sendAnalyticsTokenCreationLockObject)
            {
                _cancelSendAnalyticsTokenSource = new CancellationTokenSource();
                _cancelSendAnalyticsToken = _cancelSendAnalyticsTokenSource.Token;
            }

            Logger.Log(AlertLevels.Debug, $"About to start SendAnalytics Task...");
            try
            {
                _sendAnalyticsThread = Task.Run(() => SendAnalytics(_cancelSendAnalyticsToken, _triggerSendAnalyticsEvent), _cancelSendAnalyticsToken);
                _sendAnalyticsThread.LogTaskFault(Logger, "SendAnalyticsTask");
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"SendAnalytics Task threw exception: {ex}");
            }
        }

        /// <summary>
        /// Stop the analytics thread.
        /// </summary>
        private void StopSendAnalyticsThread()
        {
            lock (_sendAnalyticsTokenCreationLockObject)
            {
                // singal to stop the send data thread if it is running
                if (_cancelSendAnalyticsTokenSource != null && _sendAnalyticsThread?.Status == TaskStatus.Running)
                {
                    Logger.Log(AlertLevels.Debug, $"Sending signal to cancel SendAnalytics Task...");
                    _cancelSendAnalyticsTokenSource.Cancel();
                    _cancelSendAnalyticsTokenSource = null;
                }
            }
        }

        private async Task<bool> TryUpdateUnauthenticatedServerList()
        {
            using (Logger.LogicalScope())
            {
                try
                {
                    Logger?.Log(AlertLevels.Debug, $"Updating list of servers available to unauthenticated users");
                    var serviceApiCaller = this.Resolve<IServiceApiCaller>();
                    IList<IVpnServer> newServerList = await serviceApiCaller.CallLocationsApi().ConfigureAwait(false);

                    _unauthenticatedServers = newServerList;

                    // Immediately publish servers so that at least the flags are displayed client side so
                    // users in slow networks are aware of the newly added flags.
                    PublishServerList();

                    // Initialize server flags in the background for usage by the account settings bag.
                    Task.Run(() =>
                    {
                        this.ResolveOrDefault<IAccountSettingsProvider>()?.CacheFlags(newServerList);
                    });

                    // success
                    return true;
                }
                catch (Exception ex)
                {
                    Logger?.Log(AlertLevels.Error, $"Failed to update unauthenticated server list: {ex}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Configures the Topology Logging so that changes detected by the network state monitor are
        /// written to the log.
        /// </summary>
        private void ConfigureTopologyLogging()
        {
            // Start topology logging immediately at service startup.
            _networkStateMonitor = this.Resolve<INetworkStateMonitorFactory>().Create(TimeSpan.FromSeconds(1), "TopologyLogging");
            this.GetServiceLocator().RegisterInstance(_networkStateMonitor);

            _networkStateMonitor.TopologyChangeDetected += LogTopologyChange;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            _networkStateMonitor.Start();
        }

        private void LogTopologyChange(object sender, List<TopologyChangeDetails> changes)
        {
            foreach (TopologyChangeDetails change in changes)
            {
                var logEntry =
                    $"Network {change.InterfaceName} detected a topology change. Status changed from {change.PreviousStatus?.ToString() ?? @"Offline"} to {change.NewStatus?.ToString() ?? @"Offline"}.";

                if (change.IPAddressesChanged)
                {
                    logEntry += " The associated IP Addresses also changed.";
                }

                Logger.Log(AlertLevels.Debug, logEntry);
            }
            this.Resolve<CybeDex.IConnectionLog>().Add(ConnectionLogEvent.TopologyChange);
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs networkAvailabilityEventArgs)
        {
            _networkStateMonitor?.TriggerSnapshot();
        }

        private void OnNetworkAddressChanged(object sender, EventArgs eventArgs)
        {
            _networkStateMonitor?.TriggerSnapshot();
            _publishQueue.Enqueue(() => PublishConnectionInformation());
        }

        private void UnknownWifiManager_UnknownSsidConnected(object sender, UnknownSsidConnectedEventArgs e)
        {
            // Connect right away instead of waiting for the auto reconnector.
            IFenlatecConnectionManager connectionManager = this.Resolve<IFenlatecConnectionManager>();
            if (connectionManager.CurrentState.Status == ConnectionStatus.Disconnected)
            {
                Logger.Log(AlertLevels.Debug, $"Initiating connect on unknown wifi.");

                if (connectionManager.CheckCanConnect())
                    Connect(FenlatecConnectCause.UnknownWifiReceived);
            }
            else
            {
                Logger.Log(AlertLevels.Debug, $"Skipping connect on unknown wifi because we are not disconnected." +
                    $" Current Connection State: {connectionManager.CurrentState}");
            }
        }

        #endregion

        #region Event Handlers

        private void _authManager_AuthStateChanged(object sender, AuthenticationStateEventArgs e)
        {
            PublishAccountSettings();
            UpdateKillSwitchState();
            AuthenticationStatePublishEvent?.Invoke(this, e);
            UpdateAnalyticsState(e.OldState, e.NewState);
            UpdateWiFiManagerEnabledState();
        }

        private void _killSwitchManager_StateChanged(object sender, KillSwitchStateChangedEventArgs e)
        {
            ITumblerManager tumblerManager = this.Resolve<ITumblerManager>();
            if (e.IsActive)
                tumblerManager.PauseTumbling();
            else
                tumblerManager.ResumeTumbling();

            KillSwitchStateChangedPublishEvent?.Invoke(this, e);
        }

        private void _authManager_AuthenticationErrorEvent(object sender, AuthenticationError error)
        {
            var eventArgs = new AuthenticationErrorEventArgs(error);
            AuthenticationErrorPublishEvent?.Invoke(this, eventArgs);
        }

        private void _perAppListManager_UpdateAppsListFromFileSystemCompleted(object sender, UpdateAppsListFromFileSystemCompletedEventArgs e)
        {
            UpdateAppsListFromFileSystemCompleted?.Invoke(this, e);
        }

        private void _perAppListManager_UpdateAppsListFromFileSystemError(object sender, UpdateAppsListFromFileSystemErrorEventArgs e)
        {
            UpdateAppsListFromFileSystemError?.Invoke(this, e);
        }

        private void _updatesManager_UpdateAvailable(object sender, UpdateAvailableEventArgs e)
        {
            Logger.Log(AlertLevels.Debug, $"{e}");

            // Inform the UI an update has been detected
            this.Resolve<IIpcStateManager>().SendStateAsync(
                new UpdateAvailableIpcStateMessage(e)
            );
        }

        private void _reinstaller_InstallerDownloaded(object sender, string path)
        {
            Logger.Log(AlertLevels.Debug, $"Sending ReinstallResponseIpcMessage with downloaded installer path: {path}");
            this.Resolve<IIpcStateManager>().SendStateAsync(new ReinstallRequiredIpcStateMessage(path));

            this.Resolve<IVelneLorAnalytics>().RecordAlert("InstallerDownloaded: User requested reinstall.", "");
        }

        private void _authManager_AccountSettingsUpdated(object sender, EventArgs e)
        {
            PublishAccountSettings();
            var accountSettings = this.Resolve<IAuthManager>().AccountSettingsBag;

            var connectionManager = this.Resolve<IFenlatecConnectionManager>();
            if (accountSettings != null && ((accountSettings.IsNonrecurring && accountSettings.IsNonrecurringAccountExpired) || (accountSettings.IsUsageBased && accountSettings.RemainingBytes <= 0)))
            {
                connectionManager.AutoReconnector.AccountUsedUp = true;
            }
            else
            {
                connectionManager.AutoReconnector.AccountUsedUp = false;
            }

            // Update supported protocols from account settings.
            var vpnInfo = accountSettings?.VpnInformation;
            var propertyMgr = this.ResolveOrDefault<IServicePropertiesManager>();
            if (vpnInfo != null && propertyMgr != null)
            {
                OpenVpnPortsAndTransportProtocolConfigCollection openVpnPortsAndTransportProtocolConfigs = (OpenVpnPortsAndTransportProtocolConfigCollection)propertyMgr.GetProperty("OpenVpnPortsAndTransportProtocolConfigs");
                openVpnPortsAndTransportProtocolConfigs.UpdateFromSpec(vpnInfo.ProtocolInformation);
                propertyMgr.SetProperty("OpenVpnPortsAndTransportProtocolConfigs", openVpnPortsAndTransportProtocolConfigs);
            }
        }

        /// <summary>
        /// Callback for PropertyChanged on the service properties (which lets us know that a setting has changed) which is then
        /// published to the UI to maintain dynamic synchronization.
        /// </summary>
        /// <param name="sender">IServicePropertiesManager</param>
        /// <param name="e">refers to the property changed</param>
        private void _servicePropertiesManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IKillSwitchManager killSwitchManager = this.Resolve<IKillSwitchManager>();
            IServicePropertiesManager propertyManager = this.Resolve<IServicePropertiesManager>();
            IServiceSettings serviceSettings = this.Resolve<IServiceSettings>();

            if (e?.PropertyName == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "UiLanguage":
                    // Refresh account settings (or cached settings) to update strings that need to be translated.
                    Logger.Log(AlertLevels.Debug, "RefreshAccountSettings called as a result of UI language settings update");
                    Task.Run(() => this.Resolve<IAuthManager>().RefreshAccountSettings(false));
                    TryUpdateUnauthenticatedServerList();

                    break;
                case "KillLanTrafficEnabled":
                    killSwitchManager.ManageLanTraffic(!serviceSettings.KillLanTrafficEnabled);
                    break;
                case "KillSwitchEnabled":
                case "KillSwitchMode":
                    UpdateKillSwitchState();
                    break;
                case "VpnServer":
                    PublishSelectedServer();
                    break;
                case "ConnectOnUnknownWifi":
                    this.Resolve<IUnknownWifiManager>().PollingEnabled = serviceSettings.ConnectOnUnknownWifi;
                    UpdateWiFiManagerEnabledState();
                    break;
            }

            // Publish to UI
            object value = propertyManager.GetProperty(e.PropertyName);
            if (value is bool)
                HandleSettingRequestMessage(new SettingRequestIpcMessage<bool>(e.PropertyName));
            else if (value is CultureInfo)
                HandleSettingRequestMessage(new SettingRequestIpcMessage<CultureInfo>(e.PropertyName));
            else if (value is KillSwitchModeEnum)
                HandleSettingRequestMessage(new SettingRequestIpcMessage<KillSwitchModeEnum>(e.PropertyName));
            else if (value is NotificationPreferenceEnum)
                HandleSettingRequestMessage(new SettingRequestIpcMessage<NotificationPreferenceEnum>(e.PropertyName));
            else if (value is Protocol)
                HandleSettingRequestMessage(new SettingRequestIpcMessage<CybeDex.Enums.Protocol>(e.PropertyName));
            else if (value is string)
                HandleSettingRequestMessage(new SettingRequestIpcMessage<string>(e.PropertyName));
            PublishPropertyChanged(e, value);
        }

        #endregion

        #region Dispose members

        private bool _isDisposed;
        private bool _serviceShuttingDown;
        private IList<IVpnServer> _unauthenticatedServers;
        private IVpnSystemAlert _systemAlert;
        private ProducerConsumerQueue _publishQueue;
        private INetworkStateMonitor _networkStateMonitor;
        public void Dispose()
        {
            // do not call dispose multiple times
            if (!_isDisposed)
            {
                Dispose(true);
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Cancels the analytics task, unhooks events and stops topology monitoring.
        /// </summary>
        /// <param name="doDispose">If true, we are disposing. If false, nothing is done.</param>
        private void Dispose(bool doDispose)
        {
            if (doDispose)
            {
                // get rid of the finalizer
                GC.SuppressFinalize(this);

                try
                {
                    // cancel the send analytics thread
                    lock (_sendAnalyticsTokenCreationLockObject)
                    {
                        _cancelSendAnalyticsTokenSource?.Cancel();
                    }

                    // Remove event handlers for this object.
                    var connectionManager = this.Resolve<IFenlatecConnectionManager>();
                    connectionManager.ConnectionStateChanged -= OnConnectionStateUpdate;
                    connectionManager.DesyncDetected -= OnDesyncDetected;
                    connectionManager.PublicIpAddressChanged -= OnPublicIpAddressChanged;
                    connectionManager.CountryCodeChanged -= OnCountryCodeChanged;
                    connectionManager.TroubleshootingStatusUpdated -= OnTroubleshootingStatusUpdated;
                    _networkStateMonitor.TopologyChangeDetected -= LogTopologyChange;
                    NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

                    // Stop topology monitoring and logging
                    this.GetServiceLocator().RemoveType<INetworkStateMonitor>();
                    _networkStateMonitor.Stop();
                    _networkStateMonitor.Dispose();

                    // force all items that haven't been sent to IPC (ex. critical shutdown updates) to get sent now
                    _publishQueue.CleanUp(waitForWorkers: true);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Warn, "Error occurred while disposing VelneLorManager: " + ex.Message);
                }

                Logger.Log(AlertLevels.Debug, $"Instanse ({GetHashCode()}) disposed.");
            }
        }
        #endregion
    }
}
