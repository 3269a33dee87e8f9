/*
 * Drives the connection-type settings panel. It shows whether quick connect is on and which
 * default region is chosen, and it lets the user switch to advanced or quick mode or pick a region
 * from an overlay. Every displayed value is read from the simple settings service through Resync.
 * Resync runs at construction, after each update, when a reconnect prompt is cancelled, and
 * whenever a quick-connect or region changed message arrives. Switching to quick mode or changing
 * the region while a connection is up or being made first asks for confirmation through a shared
 * modal, then saves and reconnects. The message subscriptions made in the constructor are removed
 * in Dispose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.Messaging;
using Catel.MVVM;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using CybeDex.Enums;
using Log;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages.SettingsMessages;
using DrasaVo.Core.Interfaces;
using DrasaVo.Enums.Layers;
using Catel.Data;

namespace DrasaVo.ViewModels.Customize.ConnectionType
{
    public class ConnectionTypeViewModel : CustomizeFeatureViewModel, IConnectionTypeViewModel
    {
        #region fields
        /// <summary>
        /// Starts as the choose-your-region prompt text, so the panel shows that prompt before any
        /// setting is read.
        /// </summary>
        public static readonly PropertyData RegionProperty = RegisterProperty("Region", typeof(string), Resources.ChooseYourDefaultRegion);
        public static readonly PropertyData IsQuickConnectEnabledProperty = RegisterProperty(nameof(IsQuickConnectEnabled), typeof(bool));
        public static readonly PropertyData SelectAdvanceConnectionTypeCommandProperty = RegisterProperty(nameof(SelectAdvanceConnectionTypeCommand), typeof(ICommand), null, null, false, false);
        public static readonly PropertyData SelectQuickConnectionTypeCommandProperty = RegisterProperty(nameof(SelectQuickConnectionTypeCommand), typeof(ICommand), null, null, false, false);
        public static readonly PropertyData ChooseRegionCommandProperty = RegisterProperty(nameof(ChooseRegionCommand), typeof(ICommand), null, null, false, false);
        /// <summary>
        /// Value kept in settings for the any-region choice. Resync turns it into the localized
        /// Resources.Any for display, and HandleChooseRegionChanges turns the localized text back
        /// into this value before saving.
        /// </summary>
        public const string AnyServers = "Any";
        //changing connection type requires reconnect
        //Confirmation Modal, Confirm = Reconnect Now, Cancel = Reconnect Later
        private static ConfirmationModalViewModel _reconnectRequiredModal;
        private ILogger Logger;
        protected override string ClassName { get; } = nameof(ConnectionTypeViewModel);
        #endregion

        #region constructor
        public ConnectionTypeViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
        {
            Logger = this.Resolve<ILogger>();
            // Runs before the modal, the message handlers and the commands are set up, so the
            // panel starts from the currently saved settings.
            Resync();

            // The field is static, so each new instance replaces the modal that every instance
            // shows. Its Confirmed flag is read after it closes to decide whether to save and
            // reconnect.
            _reconnectRequiredModal = new ConfirmationModalViewModel
            {
                HeadingText = Resources.ReconnectRequiredHeader,
                MessageText = Resources.ReconnectRequiredMessage,
                ConfirmButtonLabel = Resources.Reconnect.ToUpper(),
                CancelButtonLabel = Resources.Cancel_AllCaps
            };

            // Both messages lead to Resync, so a change made elsewhere refreshes this panel.
            // Dispose has to unregister both.
            MessageBase<QuickConnectIsEnabledChangedMessage, bool>.Register(this, HandleChangedSettingsMessage);
            MessageBase<RegionChangedMessage, string>.Register(this, HandleChangedSettingsMessage);

            ChooseRegionCommand = new TaskCommand(HandleChooseRegionChanges);
            SelectAdvanceConnectionTypeCommand = new TaskCommand(HandleConnectionTypeAdvanceChanges);
            SelectQuickConnectionTypeCommand = new TaskCommand(HandleConnectionTypeQuickChanges);
        }
        #endregion

        #region properties
        //what region are we trying connect to from simplesettings
        public string Region
        {
            get { return GetValue<string>(RegionProperty); }
            set { SetValue(RegionProperty, value); }
        }

        public bool IsQuickConnectEnabled
        {
            get { return GetValue<bool>(IsQuickConnectEnabledProperty); }
            set { SetValue(IsQuickConnectEnabledProperty, value); }
        }

        public ICommand SelectAdvanceConnectionTypeCommand
        {
            get { return GetValue<ICommand>(SelectAdvanceConnectionTypeCommandProperty); }
            set { SetValue(SelectAdvanceConnectionTypeCommandProperty, value); }
        }

        public ICommand SelectQuickConnectionTypeCommand
        {
            get { return GetValue<ICommand>(SelectQuickConnectionTypeCommandProperty); }
            set { SetValue(SelectQuickConnectionTypeCommandProperty, value); }
        }

        public ICommand ChooseRegionCommand
        {
            get { return GetValue<ICommand>(ChooseRegionCommandProperty); }
            set { SetValue(ChooseRegionCommandProperty, value); }
        }
        #endregion

        #region methods
        /// <summary>
        /// Switches to advanced mode by passing false for quick connect, along with the current
        /// value and Resync. Unlike quick mode, it shows no reconnect prompt.
        /// </summary>
        private async Task HandleConnectionTypeAdvanceChanges()
        {
            var settings = this.Resolve<ISimpleSettingsService>();
            var quickConnectMode = false;

            var task = TryExecuteUpdateFunction(nameof(ISimpleSettingsService.QuickConnectIsEnabled), settings.SetQuickConnectIsEnabled, Resync, quickConnectMode, settings.QuickConnectIsEnabled);

            await Task.WhenAll(task);
        }

        private async Task HandleChooseRegionChanges()
        {
            var regionsModal = new RegionsModalViewModel();
            var overlay = Overlays.Regions;
            var overlayService = this.ResolveOrDefault<IOverlayLayer>();
            var connectionService = this.Resolve<IConnectionService>();

            // Without an overlay layer no picker can be shown, so the command ends without
            // changing anything.
            if (overlayService is null) return;

            await overlayService.Show(overlay, regionsModal);
            await overlayService.WaitForClose(overlay);

            var settings = this.Resolve<ISimpleSettingsService>();
            // Maps the localized any label back to the stored value. For example, picking
            // Resources.Any saves "Any".
            if (regionsModal.Region == Resources.Any) regionsModal.Region = AnyServers;

            //Prompt to reconnect before changing
            if (connectionService != null && (connectionService.ConnectionState.Status == ConnectionStatus.CONNECTED || connectionService.ConnectionState.Status == ConnectionStatus.CONNECTING))
            {
                // Reached only while connected or connecting. The region is saved and a reconnect
                // attempted only after the user confirms.
                Logger.Log(AlertLevels.Debug, "Showing the Reconnect Required Modal.");
                await overlayService.Show(Overlays.ConfirmationModal, _reconnectRequiredModal);
                await overlayService.WaitForClose(Overlays.ConfirmationModal);

                //change region
                if (_reconnectRequiredModal.Confirmed)
                {
                    var updateFuncTatsk = TryExecuteUpdateFunction(nameof(ISimpleSettingsService.Region), settings.SetRegion, Resync, regionsModal.Region, settings.Region);
                    await Task.WhenAll(updateFuncTatsk);
                    //reconnect in quick connect mode.
                    Logger.Log(AlertLevels.Debug, "Attempting to connect using Quick Connect Mode.");
                    // Awaited only after the region update task completes.
                    await connectionService.TryConnect(FenlatecConnectCause.ToolbarConnectButtonViaClient);
                }
                else
                {
                    // On cancel nothing is saved, and Resync resets the displayed values to what
                    // settings hold.
                    Resync();
                }
            }


            else
            {
                // When not connected or connecting, the region is saved straight away with no
                // prompt.
                var updateFuncTask = TryExecuteUpdateFunction(nameof(ISimpleSettingsService.Region), settings.SetRegion, Resync, regionsModal.Region, settings.Region);
                await Task.WhenAll(updateFuncTask);
            }
        }

        /// <summary>
        /// Enables quick connect. While a connection is up or being made, it follows the same
        /// prompt, save and reconnect sequence as a region change.
        /// </summary>
        private async Task HandleConnectionTypeQuickChanges()
        {
            var connectionService = this.Resolve<IConnectionService>();
            var overlayService = this.Resolve<IOverlayLayer>();
            var uiHelper = this.Resolve<IUiHelper>();
            var settings = this.Resolve<ISimpleSettingsService>();

            if (connectionService != null && (connectionService.ConnectionState.Status == ConnectionStatus.CONNECTED || connectionService.ConnectionState.Status == ConnectionStatus.CONNECTING))
            {
                Logger.Log(AlertLevels.Debug, "Showing the Reconnect Required Modal.");
                await overlayService.Show(Overlays.ConfirmationModal, _reconnectRequiredModal);
                await overlayService.WaitForClose(Overlays.ConfirmationModal);

                if(_reconnectRequiredModal.Confirmed)
                {
                    var quickConnectMode = true;

                    var task = TryExecuteUpdateFunction(nameof(ISimpleSettingsService.QuickConnectIsEnabled), settings.SetQuickConnectIsEnabled, Resync, quickConnectMode, settings.QuickConnectIsEnabled);
                    await Task.WhenAll(task);

                    //reconnect in quick connect mode.
                    Logger.Log(AlertLevels.Debug, "Attempting to connect using Quick Connect Mode.");
                    await connectionService.TryConnect(FenlatecConnectCause.ToolbarConnectButtonViaClient);
                }
                else
                {
                    // Cancelling leaves quick connect as saved and refreshes the display.
                    Resync();
                }
            }
            else
            {
                var quickConnectMode = true;

                var task = TryExecuteUpdateFunction(nameof(ISimpleSettingsService.QuickConnectIsEnabled), settings.SetQuickConnectIsEnabled, Resync, quickConnectMode, settings.QuickConnectIsEnabled);
                await Task.WhenAll(task);
            }
        }

        private void HandleChangedSettingsMessage(object msg)
        {
            Resync();
        }

        /// <summary>
        /// Unregisters the two handlers added in the constructor so the message bus stops calling
        /// Resync on a disposed instance.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                MessageBase<QuickConnectIsEnabledChangedMessage, bool>.Unregister(this, HandleChangedSettingsMessage);
                MessageBase<RegionChangedMessage, string>.Unregister(this, HandleChangedSettingsMessage);
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Copies settings back into the bound properties. Quick connect falls back to true when no
        /// settings service resolves. A null or empty region shows the prompt, so with no service
        /// Region becomes Resources.ChooseYourDefaultRegion. A stored "Any" shows as Resources.Any,
        /// and any other name is shown as stored.
        /// </summary>
        private void Resync()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();

            IsQuickConnectEnabled = settings?.QuickConnectIsEnabled ?? true;
            Region = settings?.Region;

            if (string.IsNullOrEmpty(Region))
            {
                Region = Resources.ChooseYourDefaultRegion;
            }
            else if(Region == AnyServers)
            {
                Region = Resources.Any;
            }
        }

        /// <summary>
        /// Left empty. This panel refreshes through the settings messages and Resync instead.
        /// </summary>
        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
        }
        #endregion
    }
}
