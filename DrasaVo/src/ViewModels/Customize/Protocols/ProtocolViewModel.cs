using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

using Catel.Data;
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Enums;
using DrasaVo.Core.Helpers;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages.SettingsMessages;

namespace DrasaVo.ViewModels.Customize.Protocols
{
    /// <summary>
    /// Edits a single protocol's port choice. The user's edits stay in
    /// IsUsingAutomaticPortSelection and DesiredManualPort and are only sent to the settings
    /// service by ApplyConfigurationChangesCommand.
    /// </summary>
    public class ProtocolViewModel : CustomizeFeatureViewModel, IProtocolViewModel
    {
        protected override string ClassName => nameof(ProtocolViewModel);

        public ProtocolViewModel()
        {
            IsEnabled = false;
            IsSelected = false;
            ApplyConfigurationChangesCommand = new TaskCommand(HandleApplyConfigurationChanges);
            LaunchConfigureScreenCommand = new TaskCommand(async () =>
            {
                // Resync first so the screen opens from the service's current state rather than
                // from edits left over from the last time it was shown.
                Resync();
                // When automatic selection is on, the manual field opens blank instead of showing
                // the stored manual port.
                DesiredManualPort = IsUsingAutomaticPortSelection ? "" : CurrentManualPort;
                // These are cleared after the prefill, so assigning DesiredManualPort above does
                // not make the screen open as changed or invalid.
                IsConfigurationChanged = false;
                IsConfigurationInvalid = false;
                await this.Resolve<ISecondaryLayer>().Show(this);
            });
            // The message is registered before the first Resync, so a change reported after the
            // initial read is not missed.
            OpenVpnConfigurationChangedMessage.Register(this, HandleOpenVpnConfigurationChangedMessage);
            Resync();
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Unregisters so a disposed instance no longer receives configuration messages.
                OpenVpnConfigurationChangedMessage.Unregister(this, HandleOpenVpnConfigurationChangedMessage);
            }

            base.Dispose(isDisposing);
        }

        private async Task ShowInvalidPortNumberModal()
        {
            // The modal is optional. Without an overlay layer, validation fails silently apart
            // from IsConfigurationInvalid.
            var overlayLayer = this.ResolveOrDefault<IOverlayLayer>();
            if (overlayLayer != null)
            {
                var vm = new ConfirmationModalViewModel()
                {
                    HeadingText = Resources.InvalidPortNumber_Heading,
                    MessageText = Resources.InvalidPortNumber_Message,
                    ConfirmButtonLabel = Resources.OK,
                    HasCancelButton = false
                };

                await overlayLayer.Show(Overlays.ConfirmationModal, vm).ConfigureAwait(false);
            }
        }

        private async Task HandleApplyConfigurationChanges()
        {
            // Get the current protocol configs from the simple settings service
            var settingsService = this.Resolve<ISimpleSettingsService>();
            var currentConfigs = settingsService.OpenVpnConfiguration;
            // Edits go into a copy so that currentConfigs stays as the old value passed to
            // TryExecuteUpdateFunction.
            var updatedConfigs = SerializableObjectCopier.Copy(currentConfigs);

            // Update the simple settings service's copy
            IsConfigurationChanged = false; // Explicitly set this to false here because currentConfigs is from the simple setting service and will clobber our update when TryExecuteUpdateFunction is called
            // If the service has no entry for this protocol, nothing is sent and the pending edit
            // is dropped.
            if (!currentConfigs.ContainsKey(Protocol))
            {
                return;
            }

            if (IsUsingAutomaticPortSelection)
            {
                updatedConfigs[Protocol].AutomaticPortSelection = true;
            }
            else
            {
                // The port must parse as an int and appear in this protocol's AllowedPorts. Empty
                // text or "abc" fails the parse. A number outside AllowedPorts fails the second
                // check. int.TryParse accepts surrounding whitespace, so " 443 " parses as 443.
                if (!int.TryParse(DesiredManualPort, out var desiredManualPort) ||
                    !currentConfigs[Protocol].AllowedPorts.Contains(desiredManualPort))
                {
                    // This is set before the modal is awaited, so the invalid state shows even
                    // when no overlay layer can be resolved and no modal appears.
                    IsConfigurationInvalid = true;
                    await ShowInvalidPortNumberModal();
                    return;
                }

                // Both fields are set together so the copy never holds manual mode with an old
                // port.
                updatedConfigs[Protocol].AutomaticPortSelection = false;
                updatedConfigs[Protocol].SelectedManualPort = desiredManualPort;
            }

            // Resync is passed as the callback, and the old configuration is passed alongside the
            // edited copy.
            TryExecuteUpdateFunction(nameof(ISimpleSettingsService.OpenVpnConfiguration), settingsService.SetOpenVpnConfiguration, Resync, updatedConfigs, currentConfigs);
        }


        private void HandleOpenVpnConfigurationChangedMessage(OpenVpnConfigurationChangedMessage msg)
        {
            if (msg == null)
            {
                return;
            }
            // The message's own data is used, so the service is not read again. This also
            // overwrites an unapplied automatic/manual toggle and clears IsConfigurationChanged.
            Resync(msg.Data);
        }

        /// <summary>
        /// Only the two editable port properties count as user edits. Any edit clears the invalid
        /// flag, so the error state lasts until the next keystroke or toggle.
        /// </summary>
        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            // Mark the configuration as changed when the port selection is edited
            if (e.PropertyName == IsUsingAutomaticPortSelectionProperty.Name ||
                e.PropertyName == DesiredManualPortProperty.Name)
            {
                IsConfigurationChanged = true;
                IsConfigurationInvalid = false;
            }
        }

        /// <summary>
        /// Resynchronize this view model with the Simple Settings Service
        /// </summary>
        private void Resync()
        {
            Resync(null);
        }

        /// <summary>
        /// Resynchronize this view model with the given OpenVPN configuration, or with the Simple Settings Service when none is given
        /// </summary>
        /// <param name="configs"></param>
        private void Resync(OpenVpnPortsAndTransportProtocolConfigCollection configs)
        {
            // With no configs given, the service is read. The service may be unresolvable, leaving
            // configs null.
            if (configs == null)
            {
                var settings = this.ResolveOrDefault<ISimpleSettingsService>();
                configs = settings?.OpenVpnConfiguration;
            }

            // With no configuration, or no entry for this protocol, the view falls back to
            // automatic selection with empty port texts.
            if (configs == null || !configs.ContainsKey(Protocol))
            {
                IsUsingAutomaticPortSelection = true;
                AvailableManualPorts = "";
                CurrentAutomaticPort = "";
                CurrentManualPort = "";
            }
            else
            {
                IsUsingAutomaticPortSelection = configs[Protocol].AutomaticPortSelection;
                AvailableManualPorts = configs[Protocol].AllowedPorts.ToString();
                CurrentAutomaticPort = configs[Protocol].SelectedAutomaticPort.ToString();
                CurrentManualPort = configs[Protocol].SelectedManualPort.ToString();
            }

            // In automatic mode the summary shows the localized "Automatic" text, not
            // CurrentAutomaticPort.
            CurrentPort = IsUsingAutomaticPortSelection ? Resources.Automatic : CurrentManualPort;
            // This is cleared last because assigning IsUsingAutomaticPortSelection above goes
            // through HandlePossibleSettingChanged, which would otherwise leave a resync marked as
            // a user edit.
            IsConfigurationChanged = false;
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public ICommand ApplyConfigurationChangesCommand
        {
            get { return GetValue<ICommand>(ApplyConfigurationChangesCommandProperty); }
            set { SetValue(ApplyConfigurationChangesCommandProperty, value); }
        }

        /// <summary>
        /// Register the ApplyConfigurationChangesCommand property so it is known in the class.
        /// </summary>
        public static readonly PropertyData ApplyConfigurationChangesCommandProperty = RegisterProperty(nameof(ApplyConfigurationChangesCommand), typeof(ICommand));

        /// <summary>
        /// Accessor for the AutomationKey property.
        /// </summary>
        public string AutomationKey => ProtocolExtensions.ToFriendlyString(Protocol);

        /// <summary>
        /// Register the AutomationKey property so it is known in the class.
        /// </summary>
        public static readonly PropertyData AutomationKeyProperty = RegisterProperty(nameof(AutomationKey), typeof(string));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string AvailableManualPorts
        {
            get { return GetValue<string>(AvailableManualPortsProperty); }
            set { SetValue(AvailableManualPortsProperty, value); }
        }

        /// <summary>
        /// Register the AvailableManualPorts property so it is known in the class.
        /// </summary>
        public static readonly PropertyData AvailableManualPortsProperty = RegisterProperty(nameof(AvailableManualPorts), typeof(string));

        /// <summary>
        /// Gets the property value.
        /// </summary>
        public string Description => new CommonHelper().GetProtocolDescription(Protocol);

        /// <summary>
        /// Register the Description property so it is known in the class.
        /// </summary>
        public static readonly PropertyData DescriptionProperty = RegisterProperty(nameof(Description), typeof(string));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string CurrentAutomaticPort
        {
            get { return GetValue<string>(CurrentAutomaticPortProperty); }
            set { SetValue(CurrentAutomaticPortProperty, value); }
        }

        /// <summary>
        /// Register the CurrentAutomaticPort property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CurrentAutomaticPortProperty = RegisterProperty(nameof(CurrentAutomaticPort), typeof(string));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string CurrentManualPort
        {
            get { return GetValue<string>(CurrentManualPortProperty); }
            set { SetValue(CurrentManualPortProperty, value); }
        }

        /// <summary>
        /// Register the CurrentManualPort property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CurrentManualPortProperty = RegisterProperty(nameof(CurrentManualPort), typeof(string));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string CurrentPort
        {
            get { return GetValue<string>(CurrentPortProperty); }
            set { SetValue(CurrentPortProperty, value); }
        }

        /// <summary>
        /// Register the CurrentPort property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CurrentPortProperty = RegisterProperty(nameof(CurrentPort), typeof(string));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public string DesiredManualPort
        {
            get { return GetValue<string>(DesiredManualPortProperty); }
            set { SetValue(DesiredManualPortProperty, value); }
        }

        /// <summary>
        /// Register the DesiredManualPort property so it is known in the class.
        /// </summary>
        public static readonly PropertyData DesiredManualPortProperty = RegisterProperty(nameof(DesiredManualPort), typeof(string));

        /// <summary>
        /// Gets the property value.
        /// </summary>
        public bool HasProtocolConfiguration => this.Protocol == Protocol.OpenVPN;

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsConfigurationChanged
        {
            get { return GetValue<bool>(IsConfigurationChangedProperty); }
            set { SetValue(IsConfigurationChangedProperty, value); }
        }

        /// <summary>
        /// Register the IsConfigurationChanged property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsConfigurationChangedProperty = RegisterProperty(nameof(IsConfigurationChanged), typeof(bool));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsConfigurationInvalid
        {
            get { return GetValue<bool>(IsConfigurationInvalidProperty); }
            set { SetValue(IsConfigurationInvalidProperty, value); }
        }

        /// <summary>
        /// Register the IsConfigurationInvalid property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsConfigurationInvalidProperty = RegisterProperty(nameof(IsConfigurationInvalid), typeof(bool));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsEnabled
        {
            get { return GetValue<bool>(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Register the IsEnabled property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsEnabledProperty = RegisterProperty(nameof(IsEnabled), typeof(bool));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsSelected
        {
            get { return GetValue<bool>(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>
        /// Register the IsSelected property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsSelectedProperty = RegisterProperty(nameof(IsSelected), typeof(bool));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsVisible
        {
            get { return GetValue<bool>(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        /// <summary>
        /// Register the IsVisible property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsVisibleProperty = RegisterProperty(nameof(IsVisible), typeof(bool));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsUsingAutomaticPortSelection
        {
            get { return GetValue<bool>(IsUsingAutomaticPortSelectionProperty); }
            set { SetValue(IsUsingAutomaticPortSelectionProperty, value); }
        }

        /// <summary>
        /// Register the IsUsingAutomaticPortSelection property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsUsingAutomaticPortSelectionProperty = RegisterProperty(nameof(IsUsingAutomaticPortSelection), typeof(bool));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public ICommand LaunchConfigureScreenCommand
        {
            get { return GetValue<ICommand>(LaunchConfigureScreenCommandProperty); }
            set { SetValue(LaunchConfigureScreenCommandProperty, value); }
        }

        /// <summary>
        /// Register the LaunchConfigureScreenCommand property so it is known in the class.
        /// </summary>
        public static readonly PropertyData LaunchConfigureScreenCommandProperty = RegisterProperty(nameof(LaunchConfigureScreenCommand), typeof(ICommand));

        /// <summary>
        /// Gets the property value.
        /// </summary>
        public string Name
        {
            get
            {
                switch (Protocol)
                {
                    // OpenVpnSsl, OpenVpnSslTap and Chameleon all share the Chameleon label. Any
                    // protocol not listed gets the "unset" label.
                    case Protocol.OpenVpnSsl:
                    case Protocol.OpenVpnSslTap:
                    case Protocol.Chameleon:
                        return Resources.ProtocolChameleonViewString;

                    case Protocol.OpenVPN:
                        return Resources.ProtocolOpenVPN256ViewString;

                    case Protocol.IKEv2:
                        return Resources.ProtocolIKEv2ViewString;

                    case Protocol.WireGuard:
                        return Resources.ProtocolWireGuardViewString;

                    default:
                        return Resources.ProtocolUnsetViewString;
                }
            }
        }

        /// <summary>
        /// Register the Name property so it is known in the class.
        /// </summary>
        public static readonly PropertyData NameProperty = RegisterProperty(nameof(Name), typeof(string));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public Protocol Protocol
        {
            get { return GetValue<Protocol>(ProtocolProperty); }
            set { SetValue(ProtocolProperty, value); }
        }

        /// <summary>
        /// Register the Protocol property so it is known in the class.
        /// </summary>
        public static readonly PropertyData ProtocolProperty = RegisterProperty(nameof(Protocol), typeof(Protocol));

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public ICommand SelectProtocolCommand
        {
            get { return GetValue<ICommand>(SelectProtocolCommandProperty); }
            set { SetValue(SelectProtocolCommandProperty, value); }
        }

        /// <summary>
        /// Register the SelectProtocolCommand property so it is known in the class.
        /// </summary>
        public static readonly PropertyData SelectProtocolCommandProperty = RegisterProperty(nameof(SelectProtocolCommand), typeof(ICommand));
    }
}
