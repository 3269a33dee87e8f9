/*
 * Backs the main connection screen. It exposes bindable properties and commands for connecting,
 * disconnecting, choosing a region or connection mode, and dismissing system alerts. It keeps
 * these in step with messages from the connection, settings, servers and account services. The
 * constructor wires the commands, registers the message handlers, seeds state from the services it
 * can resolve and starts a background loop that ticks the connected time; Dispose unregisters the
 * same handlers and releases that loop's wait. Connect enablement is recomputed by
 * IsConnectionAllowed whenever the connection status, the selected server or the connection mode
 * screen changes, and dismissed alert ids are kept as comma-separated strings merged from settings
 * and a static in-memory list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.Data;
using Catel.Messaging;
using Catel.MVVM;
using CybeDex.Enums;
using CybeDex.Structs;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using DrasaVo.Messages.SettingsMessages;
using DrasaVo.ViewModels.Alerts;
using DrasaVo.ViewModels.Customize.ConnectionType;
using DrasaVo.ViewModels.Onboarding;
using DrasaVo.ViewModels.Servers;
using Log;

namespace DrasaVo.ViewModels
{
    public class ConnectionViewModel : FenlatecViewModel, IDisposable, IConnectionViewModel
    {
        /// <summary>
        /// A single shared view model stands in for the fastest-server choice, so SelectedServer
        /// and RequestedServer can hold the very same object; its flag image and localized name
        /// replace whatever the wrapped server carries.
        /// </summary>
        private static readonly ServerViewModel FastestServerViewModel = new ServerViewModel(ServersService.FastestServer)
        {
            FlagSource = "pack://application:,,,/Assets/Images/icon_fastest_server.png",
            Name = Localization.Resources.FastestServer
        };

        /// <summary>
        /// The field is static, but each constructor builds a new modal and assigns it here. Every
        /// instance therefore shows, and reads Confirmed from, the modal made by the most recently
        /// constructed view model.
        /// </summary>
        private static ConfirmationModalViewModel _reconnectRequiredModal;
        public static readonly PropertyData BusinessLogoURLProperty = RegisterProperty(nameof(BusinessLogoURL), typeof(String));
        public static readonly PropertyData ConnectCommandProperty = RegisterProperty(nameof(ConnectCommand), typeof(ICommand));
        public static readonly PropertyData CloseAlertCommandProperty = RegisterProperty(nameof(CloseAlertCommand), typeof(ICommand));
        public static readonly PropertyData ChooseRegionCommandProperty = RegisterProperty(nameof(ChooseRegionCommand), typeof(ICommand));
        /// <summary>
        /// The registered default is the localized choose-region prompt, so the view shows that
        /// prompt until a region message arrives.
        /// </summary>
        public static readonly PropertyData RegionProperty = RegisterProperty(nameof(Region), typeof(string), Localization.Resources.Chooseregion);
        public static readonly PropertyData ConnectEnabledProperty = RegisterProperty(nameof(ConnectEnabled), typeof(bool));
        public static readonly PropertyData CountryCodeProperty = RegisterProperty(nameof(CountryCode), typeof(string));
        public static readonly PropertyData DisconnectCommandProperty = RegisterProperty(nameof(DisconnectCommand), typeof(ICommand));
        public static readonly PropertyData DisconnectEnabledProperty = RegisterProperty(nameof(DisconnectEnabled), typeof(bool));
        public static readonly PropertyData IsConnectedProperty = RegisterProperty(nameof(IsConnected), typeof(bool));
        public static readonly PropertyData IsQuickConnectEnabledProperty = RegisterProperty(nameof(IsQuickConnectEnabled), typeof(bool));
        public static readonly PropertyData IsKillSwitchActiveProperty = RegisterProperty(nameof(IsKillSwitchActive), typeof(bool));
        public static readonly PropertyData MenuButtonCommandProperty = RegisterProperty(nameof(MenuButtonCommand), typeof(ICommand));
        public static readonly PropertyData ShowConnectionDetailsCommandProperty = RegisterProperty(nameof(ShowConnectionDetailsCommand), typeof(ICommand));
        public static readonly PropertyData RequestedServerProperty = RegisterProperty(nameof(RequestedServer), typeof(IServer));
        /// <summary>
        /// The change callback refreshes both values that depend on the selected server: the
        /// location text and connect enablement.
        /// </summary>
        public static readonly PropertyData SelectedServerProperty = RegisterProperty(nameof(SelectedServer), typeof(IServer), null, (sender, e) => ((ConnectionViewModel)sender).OnSelectedServerChanged());
        public static readonly PropertyData ConnectionSubStatusProperty = RegisterProperty(nameof(ConnectionSubStatus), typeof(ConnectionSubStatus));
        public static readonly PropertyData TimeConnectedProperty = RegisterProperty(nameof(TimeConnected), typeof(TimeSpan));
        public static readonly PropertyData SystemAlertVMProperty = RegisterProperty(nameof(SystemAlertVM), typeof(SystemAlertViewModel));
        public static readonly PropertyData DismissedAlertsProperty = RegisterProperty(nameof(DismissedAlerts), typeof(string));
        public static readonly PropertyData CurrentProtocolProperty = RegisterProperty(nameof(CurrentProtocol), typeof(Protocol));
        public static readonly PropertyData ConnectionTypeVMProperty = RegisterProperty(nameof(ConnectionTypeVM), typeof(IConnectionTypeViewModel));
        public static readonly PropertyData LaunchChangeModeScreenCommandProperty = RegisterProperty(nameof(LaunchChangeModeScreenCommand), typeof(ICommand));
        /// <summary>
        /// This is the literal saved through SetRegion when the user picks the localized Any entry;
        /// HandleRegionChangedSettingsMessage maps the same literal back to the localized label.
        /// </summary>
        public const string AnyServers = "Any";

        /// <summary>
        /// LocationStatusMessage has no registered property, so its change notification has to be
        /// raised by hand whenever SelectedServer changes.
        /// </summary>
        private void OnSelectedServerChanged()
        {
            RaisePropertyChanged(nameof(LocationStatusMessage));
            ConnectEnabled = IsConnectionAllowed();
        }
        /// <summary>
        /// Appends a health suffix to the server name. For a server named "Oslo" with Degraded
        /// status it returns "Oslo " followed by the degraded message. With no selected server, the
        /// null status falls to the default branch and the result is an empty string.
        /// </summary>
        public string LocationStatusMessage {
            get {
                var location = SelectedServer?.FriendlyName ?? string.Empty;

                switch (SelectedServer?.Status)
                {
                    case HealthStatus.Degraded:
                        return location + " " + Localization.Resources.DegradedStatusMessage;

                    case HealthStatus.Critical:
                        return location + " " + Localization.Resources.CriticalStatusMessage;

                    default:
                        return location;
                }
            }
        }

        public ICommand LaunchChangeModeScreenCommand
        {
            get => GetValue<ICommand>(LaunchChangeModeScreenCommandProperty);
            set => SetValue(LaunchChangeModeScreenCommandProperty, value);
        }

        /// <summary>
        /// IsLoggedIn is read twice because the login screen can close without a login. Only a user
        /// who is logged in after that screen reaches the connection type screen.
        /// </summary>
        private async Task OnLaunchChangeModeScreenCommand()
        {
            var accountService = this.Resolve<IAccountService>();
            if (!accountService.IsLoggedIn)
            {
                await this.Resolve<ISecondaryLayer>().Show<ILoginViewModel>();
            }
            if (accountService.IsLoggedIn)
            {
                IFenlatecViewModel view = ConnectionTypeVM;
                await this.Resolve<ISecondaryLayer>().Show(view);
                // Connect enablement is recomputed after the awaited Show returns, because
                // IsConnectionAllowed depends on settings values read at call time.
                ConnectEnabled = IsConnectionAllowed();
            }
        }

        public ConnectionViewModel()
        {
            // Building this modal replaces the static instance shared by all ConnectionViewModel
            // objects.
            _reconnectRequiredModal = new ConfirmationModalViewModel()
            {
                HeadingText = Localization.Resources.ReconnectRequiredHeader,
                MessageText = Localization.Resources.ReconnectRequiredMessage,
                ConfirmButtonLabel = Localization.Resources.Reconnect.ToUpper(), //Should always be all capitals
                CancelButtonLabel = Localization.Resources.Cancel_AllCaps
            }; 
            // The event starts unsignalled, so the connected-time loop stays parked until a
            // connection start sets it.
            _timeConnectedUpdateMre = new ManualResetEventSlim();

            // The connect button always passes the UserInitiated cause; region-driven reconnects
            // use a different cause in HandleChooseRegionChanges.
            ConnectCommand = new TaskCommand(() => Connect(FenlatecConnectCause.UserInitiated));
            CloseAlertCommand = new TaskCommand<int>(CloseSystemAlert);
            ConnectionTypeVM = new ConnectionTypeViewModel();
            DisconnectCommand = new Command(() => Disconnect(FenlatecDisconnectCause.UserInitiated));
            CurrentProtocol = this.ResolveOrDefault<ISimpleSettingsService>().SelectedProtocol;
            IsQuickConnectEnabled = this.ResolveOrDefault<ISimpleSettingsService>().QuickConnectIsEnabled;
            MenuButtonCommand = new Command(() => this.Resolve<IOverflow>().Open());
            // This seed value is overwritten later in the constructor, when UpdateSystemAlert
            // merges the settings ids with the in-memory ids.
            DismissedAlerts = InMemoryDismissedAllerts;
            Region = Localization.Resources.Chooseregion;
            
            ShowConnectionDetailsCommand = new Command(() => this.Resolve<IModalOverlayHelper>().ShowConnectionDetailsModal());
            LaunchChangeModeScreenCommand = new TaskCommand(OnLaunchChangeModeScreenCommand);  
            ChooseRegionCommand = new TaskCommand(HandleChooseRegionChanges);
            

            // register to messages
            SelectedProtocolChangedMessage.Register(this, HandleSelectedProtocolChangedMessage);
            // Each registration in this list has a matching Unregister in Dispose, so a handler
            // added here also needs a line there.
            ConnectionEndedMessage.Register(this, HandleConnectionEndedMessage);
            ConnectionStartedMessage.Register(this, HandleConnectionStartedMessage);
            ConnectionStateChangedMessage.Register(this, HandleConnectionStateChangedMessage);
            FastestServerIsSelectedChangedMessage.Register(this, HandleFastestServerIsSelectedChangeMessage);
            KillSwitchIsEnabledChangedMessage.Register(this, HandleKillSwitchIsEnabledChangedMessage);
            SelectedServerChangedMessage.Register(this, HandleSelectedServerChangedMessage);
            SystemAlertChangedMessage.Register(this, HandleSystemAlertChangedMessage);
            QuickConnectIsEnabledChangedMessage.Register(this, HandleQuickConnectIsEnabledChangedMessage);
            DismissedAlertsChangedMessage.Register(this, HandleDismissedAlertsChangedMessage);
            RegionChangedMessage.Register(this, HandleRegionChangedSettingsMessage);
            AccountInfoChangedMessage.Register(this, HandleAccountInfoChangedMessage);

            // Assigning the [Model] property lets Catel copy the service's IsUpdateAvailable into
            // this view model's IsUpdateAvailable.
            UpdateService = this.ResolveOrDefault<IUpdateService>();

            // This has to run before ConnectionStatus is assigned below. That setter calls
            // IsConnectionAllowed, which reads SelectedServer.Status when the status is
            // DISCONNECTED.
            UpdateSelectedAndRequestedServer();
            UpdateSystemAlert();
            // The call is started without an await; the loop runs for the life of the view model
            // and mostly waits on _timeConnectedUpdateMre.
            UpdateTimeConnectedPeriodicallyAsync();
            var connectionService = this.ResolveOrDefault<IConnectionService>();

            if (connectionService != null)
            {
                var connState = connectionService.ConnectionState;
                ConnectionStatus = connState.Status;
                ConnectionSubStatus = connState.SubStatus;
                // An active kill switch hides the country, so the code is set to null instead of
                // the service's value.
                CountryCode = IsKillSwitchActive ? null : this.Resolve<IConnectionService>().CountryCode;

                // An already-running connection is replayed through the started handler, so the
                // timer and country are set up as if the message had just arrived.
                if (connectionService.CurrentConnection is ConnectionInfo currentConnection)
                {
                    HandleConnectionStartedMessage(ConnectionStartedMessage.With(new Messages.Data.ConnectionStartedData(currentConnection)));
                }
            }
            UpdateBusinessLogo();
        }

        /// <summary>
        /// The connection status is a plain field rather than a Catel property; its setter fans the
        /// value out to IsConnected, ConnectEnabled and DisconnectEnabled.
        /// </summary>
        private CybeDex.Enums.ConnectionStatus _connectionStatus;
        private CybeDex.Enums.ConnectionStatus ConnectionStatus
        {
            get => _connectionStatus;
            set
            {
                // Every assignment is logged, including one that repeats the current value.
                this.Resolve<ILogger>().Log(AlertLevels.Informational, $"ConnectionViewModel ConnectionStatus changed from {_connectionStatus} to {value}", null, $"{nameof(ConnectionStatus)}");
                // The field must be written before IsConnectionAllowed runs on the next lines,
                // because that method reads _connectionStatus directly.
                _connectionStatus = value;
                IsConnected = _connectionStatus == CybeDex.Enums.ConnectionStatus.CONNECTED;
                ConnectEnabled = IsConnectionAllowed();
                DisconnectEnabled = _connectionStatus == CybeDex.Enums.ConnectionStatus.CONNECTED;
            }
        }

        public ICommand ConnectCommand
        {
            get => GetValue<ICommand>(ConnectCommandProperty);
            set => SetValue(ConnectCommandProperty, value);
        }

        public ICommand CloseAlertCommand
        {
            get => GetValue<ICommand>(CloseAlertCommandProperty);
            set => SetValue(CloseAlertCommandProperty, value);
        }

        public ICommand ChooseRegionCommand
        {
            get => GetValue<ICommand>(ChooseRegionCommandProperty);
            set => SetValue(ChooseRegionCommandProperty, value);
        }
        public String Region
        {
            get => GetValue<String>(RegionProperty);
            set => SetValue(RegionProperty, value);
        }

        public ConnectionSubStatus ConnectionSubStatus
        {
            get => GetValue<ConnectionSubStatus>(ConnectionSubStatusProperty);
            set => SetValue(ConnectionSubStatusProperty, value);
        }

        public ICommand DisconnectCommand
        {
            get => GetValue<ICommand>(DisconnectCommandProperty);
            set => SetValue(DisconnectCommandProperty, value);
        }

        public bool ConnectEnabled
        {
            get => GetValue<bool>(ConnectEnabledProperty);
            set => SetValue(ConnectEnabledProperty, value);
        }

        public bool DisconnectEnabled
        {
            get => GetValue<bool>(DisconnectEnabledProperty);
            set => SetValue(DisconnectEnabledProperty, value);
        }

        public bool IsKillSwitchActive
        {
            get => GetValue<bool>(IsKillSwitchActiveProperty);
            set => SetValue(IsKillSwitchActiveProperty, value);
        }

        public bool IsQuickConnectEnabled
        {
            get => GetValue<bool>(IsQuickConnectEnabledProperty);
            set => SetValue(IsQuickConnectEnabledProperty, value);
        }

        public ICommand MenuButtonCommand
        {
            get => GetValue<ICommand>(MenuButtonCommandProperty);
            set => SetValue(MenuButtonCommandProperty, value);
        }

        public ICommand ShowConnectionDetailsCommand
        {
            get => GetValue<ICommand>(ShowConnectionDetailsCommandProperty);
            set => SetValue(ShowConnectionDetailsCommandProperty, value);
        }

        public string BusinessLogoURL
        {
            get => GetValue<string>(BusinessLogoURLProperty);
            set => SetValue(BusinessLogoURLProperty, value);
        }

        public string CountryCode
        {
            get => GetValue<string>(CountryCodeProperty);
            set => SetValue(CountryCodeProperty, value);
        }

        public bool IsConnected
        {
            get => GetValue<bool>(IsConnectedProperty);
            set => SetValue(IsConnectedProperty, value);
        }

        /// <summary>
        /// The static list holds ids dismissed during this process. Every instance shares it, but
        /// it is not written to settings.
        /// </summary>
        public static string InMemoryDismissedAllerts { get; set; }
        public string DismissedAlerts
        {
            get => GetValue<string>(DismissedAlertsProperty);
            set => SetValue(DismissedAlertsProperty, value);
        }
        public IServer SelectedServer
        {
            get => GetValue<IServer>(SelectedServerProperty);
            set => SetValue(SelectedServerProperty, value);
        }
        public Protocol CurrentProtocol
        {
            get => GetValue<Protocol>(CurrentProtocolProperty);
            set => SetValue(CurrentProtocolProperty, value);
        }
        public SystemAlertViewModel SystemAlertVM
        {
            get => GetValue<SystemAlertViewModel>(SystemAlertVMProperty);
            set => SetValue(SystemAlertVMProperty, value);
        }
        public IConnectionTypeViewModel ConnectionTypeVM
        {
            get => GetValue<IConnectionTypeViewModel>(ConnectionTypeVMProperty);
            set => SetValue(ConnectionTypeVMProperty, value);
        }

        public IServer RequestedServer
        {
            get => GetValue<IServer>(RequestedServerProperty);
            set => SetValue(RequestedServerProperty, value);
        }

        public TimeSpan TimeConnected
        {
            get => GetValue<TimeSpan>(TimeConnectedProperty);
            set => SetValue(TimeConnectedProperty, value);
        }

        protected override void Dispose(bool isDisposing)
        {
            // The IsDisposed guard keeps a second Dispose from unregistering handlers again or
            // touching the event after it is disposed.
            if (IsDisposed)
            {
                return;
            }

            base.Dispose(isDisposing);
            if (isDisposing)
            {
                // unregister from messages
                SelectedProtocolChangedMessage.Unregister(this, HandleSelectedProtocolChangedMessage);
                ConnectionEndedMessage.Unregister(this, HandleConnectionEndedMessage);
                ConnectionStartedMessage.Unregister(this, HandleConnectionStartedMessage);
                ConnectionStateChangedMessage.Unregister(this, HandleConnectionStateChangedMessage);
                FastestServerIsSelectedChangedMessage.Unregister(this, HandleFastestServerIsSelectedChangeMessage);
                KillSwitchIsEnabledChangedMessage.Unregister(this, HandleKillSwitchIsEnabledChangedMessage);
                SelectedServerChangedMessage.Unregister(this, HandleSelectedServerChangedMessage);
                SystemAlertChangedMessage.Unregister(this, HandleSystemAlertChangedMessage);
                QuickConnectIsEnabledChangedMessage.Unregister(this, HandleQuickConnectIsEnabledChangedMessage);
                DismissedAlertsChangedMessage.Unregister(this, HandleDismissedAlertsChangedMessage);
                RegionChangedMessage.Unregister(this, HandleRegionChangedSettingsMessage);
                AccountInfoChangedMessage.Unregister(this, HandleAccountInfoChangedMessage);

                // The event is set before the using block disposes it, which releases any wait in
                // UpdateTimeConnectedPeriodicallyAsync.
                using (_timeConnectedUpdateMre)
                {
                    _timeConnectedUpdateMre.Set();
                }
            }
        }
        /// <summary>
        /// Marking the service as the model is what lets the ViewModelToModel attribute below map
        /// one of its properties.
        /// </summary>
        [Model]
        private IUpdateService UpdateService
        {
            get => GetValue<IUpdateService>(UpdateServiceProperty);
            set => SetValue(UpdateServiceProperty, value);
        }

        public static readonly PropertyData UpdateServiceProperty = RegisterProperty(nameof(UpdateService), typeof(IUpdateService));

        /// <summary>
        /// The property has only a getter; Catel fills it from the service's property of the same
        /// name.
        /// </summary>
        [ViewModelToModel(nameof(UpdateService))]
        public bool IsUpdateAvailable
        {
            get => GetValue<bool>(IsUpdateAvailableProperty);
        }
        public static readonly PropertyData IsUpdateAvailableProperty = RegisterProperty(nameof(IsUpdateAvailable), typeof(bool));
        /// <summary>
        /// Merges two lists of dismissed ids. Persisted ids come from settings, or from
        /// DismissedAlerts when there is no settings service, and in-memory ids come from the
        /// static list. The alert id is saved to settings only when it is new and the current alert
        /// status is Normal, but it is always appended in memory. For example, with settings "3,
        /// 5", no in-memory ids, alert 7 and status Normal, settings become "3,5,7", the in-memory
        /// list becomes "7" and DismissedAlerts becomes "3,5,7,7".
        /// </summary>
        private async Task CloseSystemAlert(int alertId)
        {
            var settingsService = this.TryResolve<ISimpleSettingsService>();
            var healthStatus = SystemAlertVM?.Status;
            var dismissedAlerts = (settingsService != null ? settingsService.DismissedAlerts : DismissedAlerts) ?? string.Empty;
            // Trimming and dropping blanks lets strings such as ",4", which UpdateSystemAlert
            // builds when one side is empty, parse into clean id lists.
            var allIds = dismissedAlerts.Split(',')
                  .Select(s => s.Trim())
                  .Where(s => !string.IsNullOrWhiteSpace(s))
                  .ToList();

            var dismissedInMemoryAlerts = InMemoryDismissedAllerts ?? string.Empty;
            var inMemoryIds = dismissedInMemoryAlerts.Split(',')
                  .Select(s => s.Trim())
                  .Where(s => !string.IsNullOrWhiteSpace(s))
                  .ToList();

            string alertIdStr = alertId.ToString();
            // A null status, which happens when there is no alert view model, is not Normal, so
            // the id then goes only to the in-memory list.
            if (!allIds.Contains(alertIdStr) && healthStatus == CybeDex.Enums.HealthStatus.Normal)
            {
                // Add current ID if not already present
                allIds.Add(alertIdStr);
                // Save back the updated string
                dismissedAlerts = string.Join(",", allIds);
                if (settingsService != null)
                {
                    await settingsService.SetDismissedAlerts(dismissedAlerts);
                }
            }
            inMemoryIds.Add(alertIdStr);
            InMemoryDismissedAllerts = string.Join(",", inMemoryIds);
            DismissedAlerts = string.Join(",", allIds.Concat(inMemoryIds));
        }

        /// <summary>
        /// Runs its gates in order: the walker modal, then login, then the force-update check, and
        /// only then the connection request. Each gate that shows a modal stops the attempt without
        /// connecting.
        /// </summary>
        private async Task Connect(FenlatecConnectCause cause)
        {
            if (this.TryResolve<IUiSettings>() is { ISShowWalkerScreen: true })
            {
                this.Resolve<IModalOverlayHelper>().ShowWalkerModal();
                return;
            }

            var accountService = this.Resolve<IAccountService>();
            if (!accountService.IsLoggedIn)
            {
                // Prompt user to log in.  If this fails, we can stop trying to connect
                await this.Resolve<ISecondaryLayer>().Show<ILoginViewModel>();
            }

            if (accountService.IsLoggedIn)
            {
                // Check force update conditions
                try
                {
                    var updateService = this.ResolveOrDefault<IUpdateService>();
                    // A forced update blocks connecting only when the OS is reported as supported.
                    // If the check throws, the error is logged and the connection still proceeds.
                    if (updateService != null && updateService.IsForceUpdateRequired && updateService.IsOSSupported)
                    {
                        this.Resolve<IModalOverlayHelper>().ShowForceAppUpdateModal();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Error, $"Failed to check whether Force Update is required. Error:{ex.Message}");
                }

                // Now try to connect
                this.Resolve<IConnectionService>().TryConnect(cause);
            }
        }

        private void Disconnect(FenlatecDisconnectCause cause)
        {
            this.Resolve<IConnectionService>().TryDisconnect(cause);
        }

        /// <summary>
        /// Counts the time connected from now on and shows the country of the new connection.
        /// </summary>
        private void HandleConnectionStartedMessage(ConnectionStartedMessage msg)
        {
            IsConnected = true;
            CountryCode = IsKillSwitchActive ? null : this.Resolve<IConnectionService>().CountryCode;
            // Setting the event lets the time loop leave its wait and start updating TimeConnected
            // once a second.
            _timeConnectedUpdateMre.Set();
        }

        private void HandleConnectionEndedMessage(ConnectionEndedMessage msg)
        {
            IsConnected = false;
            TimeConnected = TimeSpan.Zero;
            CountryCode = IsKillSwitchActive ? null : this.Resolve<IConnectionService>().CountryCode;
            // Resetting the event makes the loop block at its next wait instead of continuing to
            // update the counter.
            _timeConnectedUpdateMre.Reset();
        }

        /// <summary>
        /// The state is routed through the private ConnectionStatus setter, so the connected,
        /// connect and disconnect flags are updated together.
        /// </summary>
        private void HandleConnectionStateChangedMessage(ConnectionStateChangedMessage msg)
        {
            var connState = msg.Data;
            ConnectionStatus = connState.Status;
            ConnectionSubStatus = connState.SubStatus;
        }

        private void HandleSelectedProtocolChangedMessage(SelectedProtocolChangedMessage msg)
        {
            UpdateCurrentProtocol();
        }

        private void HandleSystemAlertChangedMessage(SystemAlertChangedMessage msg)
        {
            UpdateSystemAlert();
        }

        private void HandleSelectedServerChangedMessage(SelectedServerChangedMessage msg)
        {
            UpdateSelectedAndRequestedServer();
        }

        private void HandleFastestServerIsSelectedChangeMessage(FastestServerIsSelectedChangedMessage msg)
        {
            UpdateSelectedAndRequestedServer();
        }

        private void HandleKillSwitchIsEnabledChangedMessage(KillSwitchIsEnabledChangedMessage msg)
        {
            IsKillSwitchActive = msg.Data;
            // When the kill switch turns off, the country is read again from the connection
            // service.
            CountryCode = IsKillSwitchActive ? null : this.Resolve<IConnectionService>().CountryCode;
        }
        private void HandleDismissedAlertsChangedMessage(DismissedAlertsChangedMessage msg)
        {
            // Persisted ids come first and in-memory ids follow after a comma. For example, "2"
            // with no in-memory ids gives "2,", and the consumers' blank filtering ignores the
            // trailing empty entry.
            DismissedAlerts = (msg.Data ?? "") + "," + InMemoryDismissedAllerts;
        }
        private void HandleAccountInfoChangedMessage(AccountInfoChangedMessage msg)
        {
            UpdateBusinessLogo();
        }
        /// <summary>
        /// Clears the logo on every path that lacks a usable URL: no account service, not logged
        /// in, no URL map, no business_logo entry, or a value that is blank or not an absolute URI,
        /// such as "logo.png". If an exception is thrown, it is logged and the previous value is
        /// kept.
        /// </summary>
        private void UpdateBusinessLogo()
        {
            try
            {
                var accountService = this.ResolveOrDefault<IAccountService>();
                if (accountService != null && accountService.IsLoggedIn)
                {
                    string logoUrl;
                    if (accountService.AccountInfo?.URLs != null &&
                        accountService.AccountInfo.URLs.TryGetValue("business_logo", out logoUrl))
                    {
                        if (!string.IsNullOrWhiteSpace(logoUrl) && Uri.TryCreate(logoUrl, UriKind.Absolute, out Uri validLogoUri))
                        {
                            // The ordinal comparison skips the assignment when the URL is
                            // unchanged.
                            if (!string.Equals(BusinessLogoURL, logoUrl, StringComparison.Ordinal))
                                BusinessLogoURL = logoUrl;
                        }
                        else
                        {
                            BusinessLogoURL = null;
                        }
                    }
                    else
                    {
                        BusinessLogoURL = null;
                    }
                }
                else
                {
                    BusinessLogoURL = null;
                }
            }
            catch (Exception ex)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Error, "Business logo cannot be shown.", ex);
            }
        }


        /// <summary>
        /// Maps the stored region to display text: empty or null shows the choose-region prompt,
        /// the literal Any shows the localized Any label, and any other value is shown as it is.
        /// </summary>
        private void HandleRegionChangedSettingsMessage(RegionChangedMessage msg)
        {
            string newRegion = msg.Data;
            if (string.IsNullOrEmpty(newRegion))
            {
                Region = Localization.Resources.Chooseregion;
            }
            else
            {
                if (newRegion == "Any")
                {
                    Region = Localization.Resources.Any;
                }
                else
                {
                    Region = msg.Data;
                }
            }
        }

        /// <summary>
        /// Shows the regions overlay after the same login gate as Connect, then persists any
        /// change. When the connection is CONNECTED or CONNECTING, the region is saved only after
        /// the user confirms the reconnect modal, and a reconnect follows. This method does not
        /// assign Region; HandleRegionChangedSettingsMessage is where that property is updated from
        /// settings messages.
        /// </summary>
        private async Task HandleChooseRegionChanges()
        {
            var accountService = this.Resolve<IAccountService>();
            if (!accountService.IsLoggedIn)
            {
                // Prompt user to log in.
                await this.Resolve<ISecondaryLayer>().Show<ILoginViewModel>();
            }

            if (accountService.IsLoggedIn)
            {
                var regionsModalViewModel = new RegionsModalViewModel();
                var overlay = Overlays.Regions;
                var overlayService = this.ResolveOrDefault<IOverlayLayer>();
                // Without an overlay layer the method returns quietly, even after a successful
                // login.
                if (overlayService == null)
                    return;
                string oldRegion = Region;
                await overlayService.Show(overlay, regionsModalViewModel);
                // Waiting for close means the modal's Region is read only after the user has
                // finished choosing.
                await overlayService.WaitForClose(overlay);

                var settings = this.Resolve<ISimpleSettingsService>();
                // The localized Any label is turned into the AnyServers literal before the
                // comparison and the save, so settings store the language-independent value.
                if (regionsModalViewModel.Region == Localization.Resources.Any)
                {
                    regionsModalViewModel.Region = AnyServers;
                }
                string newRegion = regionsModalViewModel.Region;

                // oldRegion is the displayed text in Region, while newRegion is the value that
                // will be stored.
                if (newRegion != oldRegion)
                {
                    var connectionService = this.Resolve<IConnectionService>();
                    if (connectionService != null &&
                       (connectionService.ConnectionState.Status == CybeDex.Enums.ConnectionStatus.CONNECTED ||
                        connectionService.ConnectionState.Status == CybeDex.Enums.ConnectionStatus.CONNECTING))
                    {
                        this.Resolve<ILogger>().Log(AlertLevels.Informational, "Showing the Reconnect Required Modal.", null, $"HandleChooseRegionChanges");
                        await overlayService.Show(Overlays.ConfirmationModal, _reconnectRequiredModal);
                        await overlayService.WaitForClose(Overlays.ConfirmationModal);
                        // Confirmed is read from the shared static modal once it has closed; on
                        // cancel, neither the region nor the connection changes.
                        if (_reconnectRequiredModal.Confirmed)
                        {
                            var setRegionTask = settings.SetRegion(newRegion);

                            await Task.WhenAll(setRegionTask);
                            // The reconnect runs only after the new region has been saved, uses
                            // the RegionChanged cause and is given a one-minute timespan.
                            await connectionService.TryConnect(
                                FenlatecConnectCause.RegionChanged,
                                CancellationToken.None,
                                TimeSpan.FromMinutes(1),
                                null,
                                null
                                );
                        }
                        // no action if the user cancels the reconnect modal
                    }
                    else
                    {
                        var setRegionTask = settings.SetRegion(newRegion);
                        await Task.WhenAll(setRegionTask);
                    }
                }
            }
            return;
        }
        private void HandleQuickConnectIsEnabledChangedMessage(QuickConnectIsEnabledChangedMessage msg)
        {
            IsQuickConnectEnabled = msg.Data;
        }

        private void UpdateCurrentProtocol()
        {
            CurrentProtocol = this.ResolveOrDefault<ISimpleSettingsService>().SelectedProtocol;
        }

        /// <summary>
        /// A missing alert service is logged, but the dismissed ids are still refreshed;
        /// SystemAlertVM then keeps its previous value. With settings "1,2" and in-memory "5",
        /// DismissedAlerts becomes "1,2,5". With no settings service it becomes ",5", because the
        /// null-conditional yields null and concatenation treats it as empty.
        /// </summary>
        private void UpdateSystemAlert()
        {
            var systemAlertService = this.ResolveOrDefault<ISystemAlertService>();
            if (systemAlertService == null)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Warning, "System state service not available when updating system alert");
            }
            DismissedAlerts = this.TryResolve<ISimpleSettingsService>()?.DismissedAlerts + "," + InMemoryDismissedAllerts ;
            if (systemAlertService != null)
            {
                SystemAlertVM = new SystemAlertViewModel(systemAlertService.SystemAlert);
            }
        }

        /// <summary>
        /// Falls back to the fastest server when no servers service is available. The displayed
        /// SelectedServer follows the current server, while RequestedServer follows the
        /// FastestServerIsSelected setting. For example, if a specific server is current but the
        /// setting says fastest, SelectedServer wraps that server and RequestedServer is the shared
        /// fastest view model.
        /// </summary>
        private void UpdateSelectedAndRequestedServer()
        {
            var serversService = this.ResolveOrDefault<IServersService>();
            if (serversService == null)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Warning, "Servers service not available when updating selected and requested servers");
            }
            var currentServer = serversService?.CurrentServer ?? ServersService.FastestServer;
            // Assigning SelectedServer fires OnSelectedServerChanged when the value differs. Each
            // call with a non-fastest server creates a new ServerViewModel, so that assignment
            // counts as a change.
            SelectedServer = currentServer.Matches(ServersService.FastestServer) ? FastestServerViewModel : new ServerViewModel(currentServer);
            // Without a settings service, the choice is inferred from whether the current server
            // matches the fastest server.
            var isFastestServerSelected = this.TryResolve<ISimpleSettingsService>()?.FastestServerIsSelected ?? currentServer.Matches(ServersService.FastestServer);
            RequestedServer = isFastestServerSelected ? FastestServerViewModel : SelectedServer;
        }

        private readonly ManualResetEventSlim _timeConnectedUpdateMre;

        /// <summary>
        /// Loops until an exception is thrown. Each pass waits for the event, reads the current
        /// connection and publishes the elapsed time, then pauses one second. If there is no
        /// current connection, the loop resets the event and goes back to waiting. Any exception is
        /// logged and ends the loop for the rest of the view model's life.
        /// </summary>
        private async Task UpdateTimeConnectedPeriodicallyAsync()
        {
            try
            {
                while (true)
                {
                    // wait to start
                    await _timeConnectedUpdateMre.WaitHandle.WaitOneAsync(Timeout.InfiniteTimeSpan)
                                                            .ConfigureAwait(false);

                    // Because of ConfigureAwait(false), the code after the awaits, including the
                    // TimeConnected assignment below, continues on a thread-pool thread rather
                    // than the captured context.
                    var connInfo = this.Resolve<IConnectionService>().CurrentConnection;

                    if (connInfo == null)
                    {
                        _timeConnectedUpdateMre.Reset();
                        continue;
                    }

                    // The elapsed time uses local time against the connection's StartTime; a start
                    // time later than now is clamped to zero rather than shown as negative.
                    var timeConnected = DateTime.Now - connInfo.Value.StartTime;
                    if (timeConnected < TimeSpan.Zero)
                    {
                        timeConnected = TimeSpan.Zero;
                    }

                    TimeConnected = timeConnected;

                    await Task.Delay(TimeSpan.FromSeconds(1))
                              .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Error, $"Error wile updating time connected: {ex}");
            }
        }

        /// <summary>
        /// Allows connecting only while the status field is DISCONNECTED. It then returns true if
        /// quick connect is on, if the selected server is not Critical, or if both VPNTest and
        /// AllowConnectToCritical are set. For example, when disconnected with quick connect off, a
        /// Critical server, VPNTest on and AllowConnectToCritical off, it returns false.
        /// </summary>
        private bool IsConnectionAllowed()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            bool connectToCriticalEnabled = false;
            if (settings != null)
            {
                connectToCriticalEnabled = settings.VPNTest && settings.AllowConnectToCritical;
            }
            if (_connectionStatus == ConnectionStatus.DISCONNECTED)
            {
                // SelectedServer is dereferenced here, so it has to be assigned before the status
                // becomes DISCONNECTED through the setter, which is why the constructor sets
                // servers first.
                return (IsQuickConnectEnabled || (!(SelectedServer.Status == CybeDex.Enums.HealthStatus.Critical))) || connectToCriticalEnabled;
            }
            return false;
        }
    }
}
