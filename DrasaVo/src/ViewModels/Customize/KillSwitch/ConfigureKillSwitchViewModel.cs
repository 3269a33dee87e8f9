using WelleRo.Utilities;
using CybeDex.Enums;
using DrasaVo.Enums.Layers;
using DrasaVo.Messages.SettingsMessages;
using Catel.Data;
using DrasaVo.Core.Services;

namespace DrasaVo.ViewModels.Customize.KillSwitch
{
    /// <summary>
    /// Two independent kill switch settings, each sent to the service with its own setter. A change
    /// to one never resends the other.
    /// </summary>
    public class ConfigureKillSwitchViewModel : CustomizeFeatureViewModel, IConfigureKillSwitchViewModel
    {
        protected override string ClassName { get; } = nameof(ConfigureKillSwitchViewModel);

        /// <summary>
        /// Both messages are registered before the first Resync, so a change reported after the
        /// initial read is not missed.
        /// </summary>
        public ConfigureKillSwitchViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
        {
            // Register to be messaged when this configuration has been changed by the Simple Settings Service
            KillLanTrafficIsEnabledChangedMessage.Register(this, HandleKillLanTrafficIsEnabledChangedMessage);
            KillSwitchModeChangedMessage.Register(this, HandleKillSwitchModeChangedMessage);
            Resync();
        }

        /// <summary>
        /// Register the Mode property so it is known in the class.
        /// </summary>

        public static readonly PropertyData ModeProperty = RegisterProperty(nameof(Mode), typeof(KillSwitchModeEnum), null, null, true, true);
        
        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public KillSwitchModeEnum Mode
        {
            get { return GetValue<KillSwitchModeEnum>(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }

        public static readonly PropertyData StopLanTrafficProperty = RegisterProperty(nameof(StopLanTraffic), typeof(bool), null, null, true, true);

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool StopLanTraffic
        {
            get { return GetValue<bool>(StopLanTrafficProperty); }
            set { SetValue(StopLanTrafficProperty, value); }
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Both registrations are removed so a disposed instance stops reacting to settings
                // messages.
                KillLanTrafficIsEnabledChangedMessage.Unregister(this, HandleKillLanTrafficIsEnabledChangedMessage);
                KillSwitchModeChangedMessage.Unregister(this, HandleKillSwitchModeChangedMessage);
            }

            base.Dispose(isDisposing);
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            if (e.PropertyName == ModeProperty.Name)
            {
                // A NewValue that is not a KillSwitchModeEnum is sent as the enum's default value.
                // Resync is passed as the callback.
                TryExecuteUpdateFunction(nameof(ISimpleSettingsService.KillSwitchMode), settings.SetKillSwitchMode, Resync, (e.NewValue as KillSwitchModeEnum?).GetValueOrDefault(), e.OldValue);
            }
            else if (e.PropertyName == StopLanTrafficProperty.Name)
            {
                TryExecuteUpdateFunction(nameof(ISimpleSettingsService.KillLanTrafficIsEnabled), settings.SetKillLanTrafficIsEnabled, Resync, (bool)e.NewValue, e.OldValue);
            }
        }

        /// <summary>
        /// Handles when simple settings sends a message that the Kill Switch Mode has been changed
        /// </summary>
        /// <param name="msg"></param>
        private void HandleKillSwitchModeChangedMessage(KillSwitchModeChangedMessage msg)
        {
            if (msg == null)
            {
                return;
            }

            // An unchanged mode is left alone, so the echo of this view model's own update does
            // not assign Mode again.
            if (msg.Data == Mode)
            {
                return;
            }

            Mode = msg.Data;
        }

        /// <summary>
        /// Handles when simple settings sends a message that the Kill LAN Traffic has been changed
        /// </summary>
        /// <param name="msg"></param>
        private void HandleKillLanTrafficIsEnabledChangedMessage(KillLanTrafficIsEnabledChangedMessage msg)
        {
            if (msg == null)
            {
                return;
            }

            var killLanTrafficIsEnabled = msg.Data;
            // The same equal-value skip applies to LAN traffic, for the same reason as the mode
            // handler.
            if (killLanTrafficIsEnabled == StopLanTraffic)
            {
                return;
            }

            StopLanTraffic = killLanTrafficIsEnabled;
        }

        /// <summary>
        /// Resynchronize this view model with the Simple Settings Service
        /// </summary>
        private void Resync()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            // Without a settings service, the view shows the kill switch as Off with LAN traffic
            // allowed.
            Mode = settings?.KillSwitchMode ?? KillSwitchModeEnum.Off;
            StopLanTraffic = settings?.KillLanTrafficIsEnabled ?? false;
        }
    }
}
