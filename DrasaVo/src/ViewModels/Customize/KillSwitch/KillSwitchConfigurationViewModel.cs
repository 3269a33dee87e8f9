/*
 * Keeps a bindable kill-switch on/off flag in step with the settings service in both directions.
 * The constructor subscribes to kill-switch change messages and then loads the stored value
 * through Resync. User edits reach HandlePossibleSettingChanged, which hands the new value to the
 * settings setter. Disposal removes the message subscription made in the constructor.
 */
namespace DrasaVo.ViewModels.Customize.KillSwitch
{
    using System.Windows;
    using Catel.Data;
    using Catel.Messaging;
    using Core.Services;
    using WelleRo.Utilities;
    using DrasaVo.Messages.SettingsMessages;

    public class KillSwitchConfigurationViewModel : CustomizeFeatureViewModel, IKillSwitchConfigurationViewModel
    {
        protected override string ClassName { get; } = "KillSwitchConfigurationViewModel";

        public static readonly PropertyData IsEnabledProperty =
            RegisterProperty(nameof(IsEnabled), typeof(bool));

        public KillSwitchConfigurationViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
        {
            MessageBase<KillSwitchIsEnabledChangedMessage, bool>.Register(this, HandleKillSwitchIsEnabledChangedMessage);

            Resync();
        }

        public bool IsEnabled
        {
            get { return GetValue<bool>(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Uses the same handler that the constructor registered, so this subscription is
                // the one removed.
                MessageBase<KillSwitchIsEnabledChangedMessage, bool>.Unregister(this, HandleKillSwitchIsEnabledChangedMessage);
            }
            base.Dispose(isDisposing);
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            if (e.PropertyName == IsEnabledProperty.Name)
            {
                // Passes Resync and the old value along with the new one, leaving the actual
                // setter call to TryExecuteUpdateFunction.
                TryExecuteUpdateFunction("KillSwitchIsEnabled", settings.SetKillSwitchIsEnabled, Resync, (bool)e.NewValue, e.OldValue);
            }
        }

        private void HandleKillSwitchIsEnabledChangedMessage(KillSwitchIsEnabledChangedMessage msg)
        {
            if (msg == null) return;

            var isEnabled = msg.Data;
            // An equal incoming value is ignored, avoiding a redundant property set.
            if (isEnabled == IsEnabled) return;

            IsEnabled = isEnabled;
        }

        private void Resync()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            // If no settings service resolves, the flag falls back to false.
            IsEnabled = settings?.KillSwitchIsEnabled ?? false;
        }
    }
}
