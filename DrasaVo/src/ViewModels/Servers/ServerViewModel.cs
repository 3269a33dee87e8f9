/*
 * Represents one VPN location in the server list as a bindable view model, built either from a
 * VpnServerInfo or as a placeholder whose Fqdn is null. Ping results arrive through
 * ServerPingedMessage, are written to Latency on the UI dispatcher and announced again through
 * ServerPingReceived. ConnectCommand runs TriggerConnect, which checks the walker screen, login
 * state, server health and protocol support in that order before it sends
 * ConnectToServerRequestMessage. FlagURI, Key and FriendlyName store nothing of their own, so
 * OnPropertyChanged raises their source properties' changes again under the alias names.
 */
#region Using Directives

using Catel.Data;
using Catel.MVVM;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Structs;
using DrasaVo.Core.Interfaces;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Onboarding;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaVo.Core.Utilities;
using DrasaVo.Views.Servers;
using DrasaVo.Core.Services;
using Log;

#endregion

namespace DrasaVo.ViewModels.Servers
{
    public class ServerViewModel : FenlatecViewModel, IServer
    {
        #region Static Fields
        public static PropertyData ConnectCommandProperty = RegisterProperty("ConnectCommand", typeof(System.Windows.Input.ICommand), null, null, false, false);

        public static PropertyData CountryCodeProperty = RegisterProperty("CountryCode", typeof(string), null, null, false, false);

        public static PropertyData FlagSourceProperty = RegisterProperty("FlagSource", typeof(string), null, null, false, false);

        /// <summary>
        /// The fqdn property data.
        /// </summary>
        public static PropertyData FqdnProperty = RegisterProperty("Fqdn", typeof(string), null, null, false, false);

        public static PropertyData FriendlyNameProperty = RegisterProperty("FriendlyName", typeof(string), null, null, false, false);

        public static PropertyData IsFavoriteProperty = RegisterProperty("IsFavorite", typeof(bool), null, null, false, false);

        /// <summary>
        /// The is selected property data.
        /// </summary>
        public static PropertyData IsSelectedProperty = RegisterProperty("IsSelected", typeof(bool), null, null, false, false);

        /// <summary>
        /// The IsShowPropertyData
        /// </summary>
        public static PropertyData IsShowFavoriteProperty = RegisterProperty("IsShowFavorite", typeof(string), null, null, false, false);

        public static PropertyData KeyProperty = RegisterProperty("Key", typeof(string), null, null, false, false);

        /// <summary>
        /// The latency property data.
        /// </summary>
        public static PropertyData LatencyProperty = RegisterProperty("Latency", typeof(TimeSpan?), null, null, false, false);

        public static PropertyData LatencyTypeProperty = RegisterProperty("LatencyType", typeof(LatencyType), null, null, false, false);

        public static PropertyData NameProperty = RegisterProperty("Name", typeof(string), null, null, false, false);

        public static PropertyData RegionProperty = RegisterProperty("Region", typeof(string), null, null, false, false);

        public static PropertyData SupportedProtocolsProperty = RegisterProperty("SupportedProtocols", typeof(List<Protocol>), null, null, false, false);

        /// <summary>
        /// The status property data.
        /// </summary>
        public static PropertyData StatusProperty = RegisterProperty("Status", typeof(HealthStatus), null, null, false, false);
        #endregion

        #region Events
        /// <summary>
        /// Raised on the UI dispatcher after Latency has been updated, with the sender, the latency
        /// before this ping (null if none had been measured yet) and the newly measured latency.
        /// </summary>
        public event Action<ServerViewModel, TimeSpan?, TimeSpan?> ServerPingReceived;
        #endregion

        #region Constructors, Destructor, Finalizer

        /// <summary>
        /// Constructor to build a dummy server for the server list "big three"
        /// </summary>
        public ServerViewModel()
        {
            // The VpnServerInfo constructor chains here, so every instance gets this command, and
            // TaskCommand runs the asynchronous connect flow.
            ConnectCommand = new TaskCommand(TriggerConnect);
            // A null Fqdn marks a placeholder entry: Key is then null too, and TriggerConnect
            // treats the entry as supporting every protocol.
            Fqdn = null;
        }

        /// <summary>
        /// Main constructor, builds an instance out of an instance of a VpnServerInfo (which is the preferred way of serializing server information)
        /// </summary>
        /// <param name="server">The server.</param>
        public ServerViewModel(VpnServerInfo server) : this()
        {
            CountryCode = server.CountryCode;
            FlagSource = server.FlagFilePath;
            Fqdn = server.Fqdn;
            Name = server.Location;
            Region = server.Region;
            Status = server.Status;
            SupportedProtocols = server.SupportedProtocols;
            // Stores the enum member name as text, which is the string "Visible"; placeholders
            // built by the parameterless constructor leave it null.
            IsShowFavorite = nameof(VisibilityStatus.Visible);

            // Subscribes only after Fqdn is set and passes it to Register; Dispose passes the same
            // Fqdn to Unregister, so the two calls must stay matched, and placeholder entries
            // never subscribe.
            ServerPingedMessage.Register(this, HandleServerPingedMessage, Fqdn);
        }
        #endregion

        #region Public Properties and Indexers
        /// <summary>
        /// Get-only and assigned only in the constructors, so the value stays fixed for the life of
        /// the instance.
        /// </summary>
        public string Fqdn { get; }

        public System.Windows.Input.ICommand ConnectCommand
        {
            get { return GetValue<System.Windows.Input.ICommand>(ConnectCommandProperty); }
            set { SetValue(ConnectCommandProperty, value); }
        }

        public string CountryCode
        {
            get { return GetValue<string>(CountryCodeProperty); }
            set { SetValue(CountryCodeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the flag source.
        /// </summary>
        /// <value>The flag source.</value>
        public string FlagSource
        {
            get { return GetValue<string>(FlagSourceProperty); }
            set { SetValue(FlagSourceProperty, value); }
        }

        /// <summary>
        /// Read-only alias of FlagSource; its change notification is raised by OnPropertyChanged.
        /// </summary>
        public string FlagURI
        {
            get { return FlagSource; }
        }

        public string FriendlyName
        {
            get { return Name; }
        }

        public bool IsFavorite
        {
            get { return GetValue<bool>(IsFavoriteProperty); }
            set { SetValue(IsFavoriteProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
        public bool IsSelected
        {
            get { return GetValue<bool>(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Alias of Fqdn, so it is null for placeholder entries.
        /// </summary>
        public string Key
        {
            get { return Fqdn; }
        }

        /// <summary>
        /// Gets or sets the latency.
        /// </summary>
        /// <value>The latency.</value>
        public TimeSpan? Latency
        {
            get { return GetValue<TimeSpan?>(LatencyProperty); }
            set { SetValue(LatencyProperty, value); }
        }

        public LatencyType LatencyType
        {
            get { return GetValue<LatencyType>(LatencyTypeProperty); }
            set { SetValue(LatencyTypeProperty, value); }
        }

        public string Name
        {
            get { return GetValue<string>(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public string Region
        {
            get { return GetValue<string>(RegionProperty); }
            set { SetValue(RegionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public HealthStatus Status
        {
            get { return GetValue<HealthStatus>(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public List<Protocol> SupportedProtocols
        {
            get { return GetValue<List<Protocol>>(SupportedProtocolsProperty); }
            set { SetValue(SupportedProtocolsProperty, value); }
        }

        public string IsShowFavorite
        {
            get { return GetValue<string>(IsShowFavoriteProperty); }
            set { SetValue(IsShowFavoriteProperty, value); }
        }

        #endregion

        #region Protected Methods

        protected override void Dispose(bool isDisposing)
        {
            if (IsDisposed)
            {
                return;
            }
            base.Dispose(isDisposing);

            // The message subscription is released only on explicit disposal, and only after the
            // base class has done its own disposal.
            if (!isDisposing)
            {
                return;
            }
            ServerPingedMessage.Unregister(this, HandleServerPingedMessage, Fqdn);
        }

        /// <summary>
        /// Called when any property in the model has changed and needs to raise the PropertyChanged event.
        /// </summary>
        /// <param name="e">The <see cref="T:Catel.Data.AdvancedPropertyChangedEventArgs" /> instance containing the event data.</param>
        /// <remarks>
        /// This method allows development of methods that leverage the information about the property change.
        /// </remarks>
        protected override void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
            // Each alias is computed from a stored property, so a change to the stored one is
            // raised again under the alias name; for example, setting Name to a new location also
            // notifies bindings on FriendlyName, with the same old and new values.
            var propertyName = e.PropertyName;
            if (propertyName == FlagSourceProperty.Name)
            {
                RaisePropertyChanged(this, DuplicateWithNewName(e, nameof(FlagURI)));
            }
            else if (propertyName == FqdnProperty.Name)
            {
                RaisePropertyChanged(this, DuplicateWithNewName(e, nameof(Key)));
            }
            else if (propertyName == NameProperty.Name)
            {
                RaisePropertyChanged(this, DuplicateWithNewName(e, nameof(FriendlyName)));
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Duplicates the PropertyChangedEventArgs with a different name (read: pretend we changed a different property than we actually did).</summary>
        /// <param name="e">The original EventArgs, we're copying the rest of the event arguments from this.</param>
        /// <param name="newPropertyName">The new name to use.</param>
        private AdvancedPropertyChangedEventArgs DuplicateWithNewName(AdvancedPropertyChangedEventArgs e, string newPropertyName)
        {
            // Keeps the original sender and the old and new values, so listeners of the alias see
            // the same transition; only the property name changes and this instance becomes the
            // latest sender.
            var newPropertyChangedEvent = new AdvancedPropertyChangedEventArgs(e.OriginalSender, this, newPropertyName, e.OldValue, e.NewValue);
            return newPropertyChangedEvent;
        }

        /// <summary>
        /// Handles the received ServerPingedMessage. Updates the server's latency with the measured RoundTripTime.
        /// </summary>
        private void HandleServerPingedMessage(ServerPingedMessage msg)
        {
            // A null message, null data or a failed ping returns early, so a failed ping keeps the
            // last measured Latency instead of clearing it.
            var data = msg?.Data;
            if (data == null || !data.Success)
            {
                return;
            }

            // Read before dispatching, so the event reports the latency as it stood when this ping
            // arrived.
            var oldLatency = Latency;
            // RoundTripTime is read as milliseconds, so a value of 42 becomes a TimeSpan of 0.042
            // seconds.
            var newLatency = TimeSpan.FromMilliseconds(data.RoundTripTime);
            // Latency is bound to the UI, so it is set on the dispatcher; BeginInvoke queues the
            // work and returns at once, and the event is raised after the property is set, so
            // handlers already see the new value.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Latency = newLatency;
                ServerPingReceived?.Invoke(this, oldLatency, newLatency);
            }));
        }

        /// <summary>
        /// Triggers the connect flow from the user clicking on a server (in the server list) to connect.
        /// </summary>
        private async Task TriggerConnect()
        {
            // While the walker screen is still pending, only that modal is shown and no connection
            // is attempted.
            var uiSettings = Resolve<IUiSettings>();
            if (uiSettings != null && uiSettings.ISShowWalkerScreen)
            {
                Resolve<IModalOverlayHelper>().ShowWalkerModal();
                return;
            }

            var accountService = Resolve<IAccountService>();
            var logger = Resolve<ILogger>();
            // Login is checked both before and after the login screen: the first check opens that
            // screen, and the second ends the flow if the user left it without logging in.
            if (!accountService.IsLoggedIn)
            {
                logger.Log(AlertLevels.Debug, "TriggerConnect user not logged in, trying to connect by selecting server, showing Login");
                // if the user is not logged in, we should show the login screen.
                await Resolve<ISecondaryLayer>().Show<ILoginViewModel>();
            }
            if (!accountService.IsLoggedIn)
            {
                // if user returns from Login screen (by backbutton) without logging in, do not continue.
                return;
            }

            // The health and protocol checks below read serverInfo, the result of ToServerInfo,
            // and not the view model's own properties.
            var serverInfo = this.ToServerInfo();
            var settingsService = this.ResolveOrDefault<ISimpleSettingsService>();
            var selectedProtocol = this.ResolveOrDefault<ISimpleSettingsService>().SelectedProtocol;

            // checks the health status of the server and warn the user
            var shouldProceedWithConnect = true;
            // A degraded server gets a prompt with a cancel button, so the user's choice decides
            // whether the connect continues.
            if (serverInfo.Status == HealthStatus.Degraded)
            {
                shouldProceedWithConnect = await ShowConnectToUnhealthyPrompt(Localization.Resources.LocationIsInWarningState ?? "", serverInfo.Location + " " + Localization.Resources.DegradedStatusMessage, hasCancelButton: true, confirmButtonLabel: Localization.Resources.ConnectAnyway, cancelButtonLabel: Localization.Resources.ReturnToLocations);
            }
            else if (serverInfo.Status == HealthStatus.Critical)
            {
                // A critical server can be chosen only when both the VPNTest and
                // AllowConnectToCritical settings are on; it then gets the same cancelable prompt
                // as a degraded one.
                if (settingsService.VPNTest && settingsService.AllowConnectToCritical)
                {
                    shouldProceedWithConnect = await ShowConnectToUnhealthyPrompt(Localization.Resources.LocationIsInCriticalState ?? "", serverInfo.Location + " " + Localization.Resources.CriticalStatusMessage, hasCancelButton: true, confirmButtonLabel: Localization.Resources.ConnectAnyway, cancelButtonLabel: Localization.Resources.ReturnToLocations);
                }
                else
                {
                    // Otherwise the prompt has only a confirm button labelled to return to
                    // locations, so it only informs; its result is discarded and the connect is
                    // abandoned either way.
                    shouldProceedWithConnect = await ShowConnectToUnhealthyPrompt(Localization.Resources.LocationIsInCriticalState ?? "", serverInfo.Location + " " + Localization.Resources.CriticalStatusMessage, hasCancelButton: false, confirmButtonLabel: Localization.Resources.ReturnToLocations, cancelButtonLabel: "");
                    shouldProceedWithConnect = false;
                }
            }

            if (!shouldProceedWithConnect)
            {
                // if user returns from the health warning popup (by backbutton or canceling), do not continue.
                return;
            }

            // A null Fqdn counts as available with any protocol, so placeholder entries skip this
            // check, while a real server must list the selected protocol among those it supports.
            var isAvailableWithSelectedProtocol = serverInfo.Supports(selectedProtocol) || serverInfo.Fqdn == null;
            if (settingsService != null && isAvailableWithSelectedProtocol)
            {
                logger.Log(AlertLevels.Debug, $"TriggerConnect user logged in, server={serverInfo.CountryCode} supports selected Protocol={selectedProtocol}, attempting to connect.");
                // This view model only sends the request message with the server info; the
                // connection is made by whatever handles that message.
                ConnectToServerRequestMessage.SendWith(serverInfo);
            }
            else
            {
                //Enhanced Protoocl Conflict
                var overlays = Resolve<IOverlayLayer>();
                try
                {
                    // The conflict modal is shown through the UI helper's dispatch with only a
                    // confirm button, and no connect request is sent on this path.
                    Resolve<IUiHelper>().DispatchAsync(async () =>
                    {
                        var viewModel = new ConfirmationModalViewModel
                        {
                            HeadingText = Localization.Resources.ProtocolConflictHeader,
                            MessageText = Localization.Resources.ProtocolConflictSelectedServerMessage,
                            ConfirmButtonLabel = Localization.Resources.OK,
                            HasCancelButton = false
                        };

                        logger.Log(AlertLevels.Debug, $"ServerViewModel::TriggerConnect Showing the Protocol Conflict Selected Server Modal.");
                        await overlays.Show(Overlays.ConfirmationModal, viewModel).ConfigureAwait(false);
                    });
                }
                catch(Exception ex)
                {
                    logger.Log(AlertLevels.Error, "ServerViewModel::TriggerConnect An error occured: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true without showing anything when no overlay layer can be resolved, so a
        /// missing overlay service lets the connect go ahead.
        /// </summary>
        private async Task<bool> ShowConnectToUnhealthyPrompt(string headingText, string messageText, bool hasCancelButton = true, string confirmButtonLabel = "", string cancelButtonLabel = "")
        {
            var shouldContinue = true;

            var overlayService = this.ResolveOrDefault<IOverlayLayer>();
            if (overlayService != null)
            {
                var viewModel = new ConfirmationModalViewModel
                {
                    HasCancelButton = hasCancelButton,
                    HeadingText = headingText,
                    MessageText = messageText,
                    ConfirmButtonLabel = confirmButtonLabel,
                    CancelButtonLabel = cancelButtonLabel
                };

                // Show only opens the modal, while WaitForClose blocks until the user dismisses
                // it, so Confirmed is read only after that and holds the final choice; because of
                // ConfigureAwait(false), the code after each await may resume off the UI thread.
                await overlayService.Show(Overlays.ConfirmationModal, viewModel).ConfigureAwait(false);
                await overlayService.WaitForClose(Overlays.ConfirmationModal).ConfigureAwait(false);

                shouldContinue = viewModel.Confirmed;
            }

            return shouldContinue;
        }
        #endregion
    }
}
