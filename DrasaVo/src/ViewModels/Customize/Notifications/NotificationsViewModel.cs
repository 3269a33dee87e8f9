using CybeDex.Enums;
using WelleRo.Utilities;
using Catel.Data;
using DrasaVo.Core.Services;
using DrasaVo.Enums.Layers;
using DrasaVo.Messages.SettingsMessages;

namespace DrasaVo.ViewModels.Customize.Notifications
{
    /// <summary>
    /// Maps the stored preference onto a single on/off toggle. Any value other than Off counts as
    /// enabled.
    /// </summary>
    public class NotificationsViewModel : CustomizeFeatureViewModel, INotificationsViewModel
    {
        protected override string ClassName { get; } = nameof(NotificationsViewModel);

        public NotificationsViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
        {
            // Register to be messaged by the Simple Settings Service when certain configuration properties have changed
            NotificationsPreferenceChangedMessage.Register(this, HandleNotificationsPreferencesChangedMessage);
            Resync();
        }
        
        /// <summary>
        /// Register the NotificationsPreference property so it is known in the class.
        /// </summary>
        public static readonly PropertyData NotificationsPreferenceProperty = RegisterProperty(nameof(NotificationsPreference), typeof(NotificationPreferenceEnum), null, null, true, true);

        /// <summary>
        /// Register the IsEnabled property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsEnabledProperty = RegisterProperty(nameof(IsEnabled), typeof(bool), null, null, true, true);

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public bool IsEnabled
        {
            get { return GetValue<bool>(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public NotificationPreferenceEnum NotificationsPreference
        {
            get { return GetValue<NotificationPreferenceEnum>(NotificationsPreferenceProperty); }
            set
            {
                if (value != NotificationsPreference)
                {
                    SetValue(NotificationsPreferenceProperty, value);
                }
                // This runs even when the value is unchanged, so IsEnabled always matches the
                // preference after any assignment.
                IsEnabled = value != NotificationPreferenceEnum.Off;
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                NotificationsPreferenceChangedMessage.Unregister(this, HandleNotificationsPreferencesChangedMessage);
            }
            base.Dispose(isDisposing);
        }

        private void HandleNotificationsPreferencesChangedMessage(NotificationsPreferenceChangedMessage msg)
        {
            if (msg == null)
            {
                return;
            }
            // An equal value is ignored, so the echo of this view model's own update does not
            // assign the property again.
            if (msg.Data != NotificationsPreference)
            {
                NotificationsPreference = msg.Data;
            }
        }

        private void Resync()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            // Without a settings service, notifications show as Off.
            NotificationsPreference = settings?.NotificationsPreference ?? NotificationPreferenceEnum.Off;
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            // If the enabled data binding has changed (from radio buttons automation) set Notifications Preference accordingly
            if (e.PropertyName == IsEnabledProperty.Name)
            {
                // A NewValue that is not a bool is treated as false.
                var newValue = e.NewValue as bool? ?? default(bool);

                // These guards stop the loop. Setting NotificationsPreference sets IsEnabled,
                // which re-enters this method. Nothing is set again once the two values agree.
                if (newValue && NotificationsPreference == NotificationPreferenceEnum.Off)
                {
                    // Turning on from Off always picks FirstRun. An earlier non-Off preference is
                    // not restored.
                    NotificationsPreference = NotificationPreferenceEnum.FirstRun;
                }
                else if (!newValue && NotificationsPreference != NotificationPreferenceEnum.Off)
                {
                    NotificationsPreference = NotificationPreferenceEnum.Off;
                }
            }
            // If this update was made directly, set the Simple Setting's property accordingly
            else if (e.PropertyName == NotificationsPreferenceProperty.Name)
            {
                // A NewValue that is not the enum type is sent as the enum's default value.
                TryExecuteUpdateFunction(nameof(ISimpleSettingsService.NotificationsPreference), settings.SetNotificationsPreference, Resync, (e.NewValue as NotificationPreferenceEnum?).GetValueOrDefault(), e.OldValue);
            }
        }
    }
}
