#region Using Directives

using Catel.Data;
using Catel.MVVM;
using WelleRo.TeltaLix;
using WelleRo.Threading;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Messages.SettingsMessages;
using DrasaVo.ViewModels.Customize;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

#endregion

namespace DrasaVo.ViewModels.Overflow
{
    /// <summary>
    /// View model for the about screen.
    /// </summary>
    public class AboutScreenViewModel : CustomizeFeatureViewModel
    {
        #region Constants

        /// <summary>
        /// {0} is filled with the current year each time FullCopyright is read.
        /// </summary>
        private const string FullCopyrightTemplate = "© 2013-{0} Albedex LLC";

        #endregion

        #region Static Fields

        /// <summary>
        /// Register the AppVersionPropertyData property so it is known in the class.
        /// </summary>
        public static readonly PropertyData AppVersionProperty = RegisterProperty(nameof(AppVersion), typeof(string), null, null, true, true);

        /// <summary>
        /// Register the BetaUpdatesAreEnabledPropertyData property so it is known in the class.
        /// </summary>
        public static readonly PropertyData BetaUpdatesAreEnabledProperty = RegisterProperty(nameof(BetaUpdatesAreEnabled), typeof(bool), null, null, true, true);

        /// <summary>
        /// Register the PrivacyPolicyCommandProperty property so it is known in the class.
        /// </summary>
        public static readonly PropertyData PrivacyPolicyCommandProperty = RegisterProperty(nameof(PrivacyPolicyCommand), typeof(ICommand), null, null, true, true);

        /// <summary>
        /// Register the EndUserLicenseAgreementCommandProperty property so it is known in the class.
        /// </summary>
        public static readonly PropertyData EndUserLicenseAgreementCommandProperty = RegisterProperty(nameof(EndUserLicenseAgreementCommand), typeof(ICommand), null, null, true, true);
        #endregion

        #region Fields

        /// <summary>
        /// Held for the object's lifetime, so repeated clicks on the licenses command go through
        /// the same SingletonTask instance.
        /// </summary>
        private readonly SingletonTask _showLicensesScreenTask;

        /// <summary>
        /// Same arrangement as above, for the reporting screen.
        /// </summary>
        private readonly SingletonTask _showReportingScreenTask;

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="AboutScreenViewModel"/> class.</summary>
        public AboutScreenViewModel() : base()
        {
            _showLicensesScreenTask = new SingletonTask(OpenLicensesScreenAsync);
            _showReportingScreenTask = new SingletonTask(OpenReportingScreenAsync);
            OpenLicensesScreenCommand = new Command(OpenLicensesScreen);
            OpenReportingScreenCommand = new Command(OpenReportingScreen);

            // AppVersion stays null when ApplicationVersion is null.
            AppVersion = Resolve<IInformation>().ApplicationVersion?.ToString();

            // Keeps the toggle in step when the setting changes elsewhere. Dispose unregisters it.
            BetaUpdatesAreEnabledChangedMessage.Register(this, HandleBetaUpdatesAreEnabledChangedMessage);

            PrivacyPolicyCommand = new Command(() => Resolve<IUrls>().TryOpenLink(Resolve<IUrls>().PrivacyPolicy));
            EndUserLicenseAgreementCommand = new Command(() => Resolve<IUrls>().TryOpenLink(Resolve<IUrls>().EndUserLicenseAgreement));
            // Loads the initial toggle value from settings.
            Resync();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The AppVersion property.
        /// </summary>
        public string AppVersion
        {
            get { return GetValue<string>(AppVersionProperty); }
            set { SetValue(AppVersionProperty, value); }
        }

        public string FullCopyright
        {
            // Computed on every read and never raised as changed, so a binding shows the year as
            // of its last read.
            get { return string.Format(FullCopyrightTemplate, DateTime.Now.Year.ToString()); }
        }

        /// <summary>
        /// The BetaUpdatesAreEnabled property.
        /// </summary>
        public bool BetaUpdatesAreEnabled
        {
            get { return GetValue<bool>(BetaUpdatesAreEnabledProperty); }
            set { SetValue(BetaUpdatesAreEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the PrivacyPolicyPolicy command.
        /// </summary>
        /// <value>The PrivacyPolicy command.</value>
        public ICommand PrivacyPolicyCommand
        {
            get { return GetValue<ICommand>(PrivacyPolicyCommandProperty); }
            set { SetValue(PrivacyPolicyCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the EndUserLicenseAgreement command.
        /// </summary>
        /// <value>The EndUserLicenseAgreementCommand command.</value>
        public ICommand EndUserLicenseAgreementCommand
        {
            get { return GetValue<ICommand>(EndUserLicenseAgreementCommandProperty); }
            set { SetValue(EndUserLicenseAgreementCommandProperty, value); }
        }
        #endregion

        #region Protected Properties

        protected override string ClassName { get; } = nameof(AboutScreenViewModel);

        #endregion

        #region Public Methods and Operators
        public ICommand OpenLicensesScreenCommand { get; }
        public ICommand OpenReportingScreenCommand { get; }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Unregistering runs before base.Dispose, whether isDisposing is true or false. A second
        /// call returns at once.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (IsDisposed)
            {
                return;
            }

            // Must come before base disposal so no message reaches a disposed instance.
            BetaUpdatesAreEnabledChangedMessage.Unregister(this, HandleBetaUpdatesAreEnabledChangedMessage);

            base.Dispose(isDisposing);
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            if (e.PropertyName == BetaUpdatesAreEnabledProperty.Name)
            {
                // A new value that is not a bool is passed on as false. Resync is handed in so the
                // toggle can be reloaded from settings.
                TryExecuteUpdateFunction(nameof(BetaUpdatesAreEnabled),
                                         settings.SetBetaUpdatesAreEnabled,
                                         Resync,
                                         e.NewValue as bool? ?? default(bool),
                                         e.OldValue);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Handles the received BetaUpdatesAreEnabledChangedMessage.
        /// </summary>
#pragma warning disable IDE0060
        private void HandleBetaUpdatesAreEnabledChangedMessage(BetaUpdatesAreEnabledChangedMessage msg)
        {
            // A null message leaves the toggle unchanged.
            if (msg == null)
            {
                return;
            }
            BetaUpdatesAreEnabled = msg.Data;
        }
#pragma warning restore IDE0060

        /// <summary>
        /// Shows the licenses screen.
        /// </summary>
        private void OpenLicensesScreen()
        {
            _showLicensesScreenTask.Execute();
        }

        /// <summary>
        /// Shows the licenses screen asynchronously.
        /// </summary>
        /// <returns>A task.</returns>
        /// <remarks>This method reserved for the SingleTask.</remarks>
        private Task OpenLicensesScreenAsync()
        {
            // Each run shows a fresh licenses view model.
            return Resolve<ISecondaryLayer>().Show(new LicensesScreenViewModel());
        }

        /// <summary>
        /// Shows the reporting screen.
        /// </summary>
        private void OpenReportingScreen()
        {
            _showReportingScreenTask.Execute();
        }

        /// <summary>
        /// Shows the reporting screen asynchronously.
        /// </summary>
        /// <returns>A task.</returns>
        /// <remarks>This method reserved for the SingleTask.</remarks>
        private Task OpenReportingScreenAsync()
        {
            // Each run shows a fresh reporting view model.
            return Resolve<ISecondaryLayer>().Show(new ReportingScreenViewModel());
        }

        /// <summary>
        /// Reloads the properties from their current values.
        /// </summary>
        private void Resync()
        {
            // Falls back to false when no settings service can be resolved.
            BetaUpdatesAreEnabled = this.ResolveOrDefault<ISimpleSettingsService>()?.BetaUpdatesAreEnabled ?? false;
        }
        #endregion
    }
}
