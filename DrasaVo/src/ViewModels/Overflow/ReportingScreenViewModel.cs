/*
 * Mirrors three reporting switches (analytics, connection logging and crash reporting) as bindable
 * booleans on a customize screen. The constructor subscribes to one change message per switch and
 * then calls Resync, which copies the current values from ISimpleSettingsService. Each switch is
 * true when that service cannot be resolved. Incoming messages update a property only when its
 * value differs. In the other direction, the HandlePossibleSettingChanged override maps an edited
 * property to its settings setter through TryExecuteUpdateFunction and hands Resync along as well.
 * Dispose undoes the three subscriptions, so the registrations and unregistrations must stay
 * paired when a switch is added or removed.
 */
using Catel.Data;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core;
using DrasaVo.Core.Services;
using DrasaVo.Messages.SettingsMessages;
using DrasaVo.ViewModels;
using DrasaVo.ViewModels.Customize;

namespace DrasaVo.ViewModels.Overflow
{
    public class ReportingScreenViewModel : CustomizeFeatureViewModel
    {
        #region Properties

        public static readonly PropertyData IsAnalyticsEnabledProperty = RegisterProperty(nameof(IsAnalyticsEnabled), typeof(bool));
        public bool IsAnalyticsEnabled
        {
            get { return GetValue<bool>(IsAnalyticsEnabledProperty); }
            set { SetValue(IsAnalyticsEnabledProperty, value); }
        }

        public static readonly PropertyData IsConnectionLoggingEnabledProperty = RegisterProperty(nameof(IsConnectionLoggingEnabled),typeof(bool));
        public bool IsConnectionLoggingEnabled
        {
            get { return GetValue<bool>(IsConnectionLoggingEnabledProperty); }
            set { SetValue(IsConnectionLoggingEnabledProperty, value); }
        }

        public static readonly PropertyData IsCrashReportingEnabledProperty = RegisterProperty(nameof(IsCrashReportingEnabled),typeof(bool));
        public bool IsCrashReportingEnabled
        {
            get { return GetValue<bool>(IsCrashReportingEnabledProperty); }
            set { SetValue(IsCrashReportingEnabledProperty, value); }
        }

        #endregion


        #region Constructors


        public ReportingScreenViewModel()
        {
            // Registration comes before Resync, so a change message published after the initial
            // read still reaches this instance.
            AnalyticsAreEnabledChangedMessage.Register(this, HandleAnalyticsAreEnabledChangedMessage);
            ConnectionLogIsEnabledChangedMessage.Register(this, HandleConnectionLogIsEnabledChangedMessage);
            CrashReportsAreEnabledChangedMessage.Register(this, HandleCrashReportsAreEnabledChangedMessage);

            // Seeds all three properties from the settings store; without this they would keep the
            // bool default of false.
            Resync();
        }

        #endregion


        
        #region Methods

        /// <summary>
        /// The IsDisposed check makes repeat calls return early. Handlers are removed only on
        /// explicit disposal, and each unregistration matches one registration in the constructor.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if(this.IsDisposed)
            {
                return;
            }

            if (isDisposing)
            {
                AnalyticsAreEnabledChangedMessage.Unregister(this, HandleAnalyticsAreEnabledChangedMessage);
                ConnectionLogIsEnabledChangedMessage.Unregister(this, HandleConnectionLogIsEnabledChangedMessage);
                CrashReportsAreEnabledChangedMessage.Unregister(this, HandleCrashReportsAreEnabledChangedMessage);
            }

            base.Dispose(isDisposing);
        }

        private void HandleAnalyticsAreEnabledChangedMessage(AnalyticsAreEnabledChangedMessage msg)
        {
            // When the message carries the value already shown, nothing is set. This avoids
            // raising a property change that would route back into HandlePossibleSettingChanged.
            if(msg != null && msg.Data != IsAnalyticsEnabled)
            {
                IsAnalyticsEnabled = msg.Data;
            }
        }

        private void HandleConnectionLogIsEnabledChangedMessage(ConnectionLogIsEnabledChangedMessage msg)
        {
            if (msg != null && msg.Data != IsConnectionLoggingEnabled)
            {
                IsConnectionLoggingEnabled = msg.Data;
            }
        }

        private void HandleCrashReportsAreEnabledChangedMessage(CrashReportsAreEnabledChangedMessage msg)
        {
            using(this.ResolveOrDefault<ILogger>().LogicalScope())
            {
                if (msg != null && msg.Data != IsCrashReportingEnabled)
                {
                    IsCrashReportingEnabled = msg.Data;
                }
            }
        }

        /// <summary>
        /// Only the three reporting properties are handled; other property names fall through with
        /// no effect. A new value that is null or not a bool is passed as true. The old value and
        /// Resync are passed to TryExecuteUpdateFunction along with the settings key and setter.
        /// </summary>
        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            using (this.ResolveOrDefault<ILogger>().LogicalScope())
            {
                if (e.PropertyName == IsAnalyticsEnabledProperty.Name)
                {
                    TryExecuteUpdateFunction(nameof(ISimpleSettingsService.AnalyticsAreEnabled), settings.SetAnalyticsAreEnabled, Resync, e.NewValue as bool? ?? true, e.OldValue);
                }
                else if (e.PropertyName == IsConnectionLoggingEnabledProperty.Name)
                {
                    TryExecuteUpdateFunction(nameof(ISimpleSettingsService.ConnectionLogIsEnabled), settings.SetConnectionLogIsEnabled, Resync, e.NewValue as bool? ?? true, e.OldValue);
                }
                else if (e.PropertyName == IsCrashReportingEnabledProperty.Name)
                {
                    TryExecuteUpdateFunction(nameof(ISimpleSettingsService.CrashReportsAreEnabled), settings.SetCrashReportsAreEnabled, Resync, e.NewValue as bool? ?? true, e.OldValue);
                }
            }
        }
        /// <summary>
        /// settings?. together with ?? true means a missing service yields true for each switch.
        /// For example, if ISimpleSettingsService cannot be resolved, all three checkboxes show as
        /// enabled.
        /// </summary>
        private void Resync()
        {
            using (this.ResolveOrDefault<ILogger>().LogicalScope())
            {
                ISimpleSettingsService settings = this.ResolveOrDefault<ISimpleSettingsService>();
                IsAnalyticsEnabled = settings?.AnalyticsAreEnabled ?? true;
                IsConnectionLoggingEnabled = settings?.ConnectionLogIsEnabled ?? true;
                IsCrashReportingEnabled = settings?.CrashReportsAreEnabled ?? true;
            }
        }

        #endregion

        /// <summary>
        /// Reports this type's name to the base class.
        /// </summary>
        protected override string ClassName => nameof(ReportingScreenViewModel);
    }
}
