/*
 * Backs a contact form that sends a bug report, feature request or support request, optionally
 * with log files attached. The parameterless constructor chains to the main one with no log-wait
 * task and email auto-population on, and also listens for account changes so the form is cleared
 * and refilled. The submit command first shows a sending overlay, then Submit builds a single
 * description text, waits for an optional log-collection task, and gathers the log files that
 * exist if IncludeLogs is set. Submit then initializes an IContactWrapper and sends it on the
 * thread pool. Afterwards it clears the overlay and either closes the screen and resets the form
 * or shows a failure notice. A static change callback on Email keeps EmailIsValid current, and the
 * extension class maps the view type to the API contact type.
 */
using Catel.Data;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.WebAPIs;
using CybeDex.Classes;
using Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Windows.Input;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.ViewModels;
using DrasaVo.ViewModels.Layers;
using System.Threading.Tasks;

namespace DrasaVo.ViewModels.Overflow.Support
{
    class ContactSupportViewModel : SecondaryScreenViewModel
    {
        #region Private Members

        /// <summary>
        /// When non-null, this value takes precedence over the signed-in account for both the
        /// prefilled email and the fallback optional email.
        /// </summary>
        private readonly string _emailOverride;
        /// <summary>
        /// When false, ResetFields never touches Email, so the field keeps whatever the user typed.
        /// </summary>
        private readonly bool _optionalEmailAutoPopulated;
        /// <summary>
        /// Awaited in Submit before files are collected. When it is null, there is no wait and the
        /// troubleshooting diagnostics log is never attached.
        /// </summary>
        private readonly Task _waitForLogsTask;

        #endregion



        #region Constructors

        public ContactSupportViewModel(ContactSupportViewType type = ContactSupportViewType.Support)
            : this(null, type, true)
        {
            // Only instances built with this constructor follow account changes; the other
            // constructor registers no message handler.
            AccountInfoChangedMessage.Register(this, ResetFields);
        }

        public ContactSupportViewModel(Task waitForLogsTask, ContactSupportViewType type, bool optionalEmailAutoPopulated = true, string emailOverride = null)
        {
            _waitForLogsTask = waitForLogsTask;
            _optionalEmailAutoPopulated = optionalEmailAutoPopulated;
            _emailOverride = emailOverride;

            ContactViewType = type;

            SubmitCommand = new Catel.MVVM.Command(SubmitAsync);
            // Passing null takes the initial-fill branch, so Email starts as DefaultEmail when
            // auto-population is on.
            ResetFields(null);
        }

        #endregion



        #region Properties

        public static readonly PropertyData ContactViewTypeProperty = RegisterProperty(nameof(ContactViewType), typeof(ContactSupportViewType));
        public ContactSupportViewType ContactViewType
        {
            get { return GetValue<ContactSupportViewType>(ContactViewTypeProperty); }
            set { SetValue(ContactViewTypeProperty, value); }
        }

        public static readonly PropertyData DescriptionProperty = RegisterProperty(nameof(Description), typeof(string));
        public string Description
        {
            get { return GetValue<string>(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        /// <summary>
        /// HandleEmailUpdate runs on every change of Email and recomputes EmailIsValid.
        /// </summary>
        public static readonly PropertyData EmailProperty = RegisterProperty(nameof(Email), typeof(string), null, HandleEmailUpdate);
        
        public string Email
        {
            get { return GetValue<string>(EmailProperty); }
            set { SetValue(EmailProperty, value); }
        }

        /// <summary>
        /// Defaults to true so that an empty form is not flagged as invalid.
        /// </summary>
        public static readonly PropertyData EmailIsValidProperty = RegisterProperty(nameof(EmailIsValid), typeof(bool), true);
        public bool EmailIsValid
        {
            get { return GetValue<bool>(EmailIsValidProperty); }
            set { SetValue(EmailIsValidProperty, value); }
        }

        public static readonly PropertyData IncludeLogsProperty = RegisterProperty(nameof(IncludeLogs), typeof(bool));
        public bool IncludeLogs
        {
            get { return GetValue<bool>(IncludeLogsProperty); }
            set { SetValue(IncludeLogsProperty, value); }
        }

        /// <summary>
        /// Computed on each read and not a registered property, so no change notification is raised
        /// for it here. It is false when no IAccountService resolves.
        /// </summary>
        public bool IsUserLoggedIn => this.ResolveOrDefault<IAccountService>()?.IsLoggedIn == true;

        public static readonly PropertyData SubmitCommandProperty = RegisterProperty(nameof(SubmitCommand), typeof(ICommand));
        public ICommand SubmitCommand
        {
            get { return GetValue<ICommand>(SubmitCommandProperty); }
            set { SetValue(SubmitCommandProperty, value); }
        }

        public static readonly PropertyData TicketNumberProperty = RegisterProperty(nameof(TicketNumber), typeof(string));
        public string TicketNumber
        {
            get { return GetValue<string>(TicketNumberProperty); }
            set { SetValue(TicketNumberProperty, value); }
        }


        protected override void Dispose(bool isDisposing)
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (isDisposing)
            {
                AccountInfoChangedMessage.Unregister(this, ResetFields); 
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Resolution order is override, then the current account user, then null.
        /// </summary>
        private string DefaultEmail => _emailOverride ?? this.ResolveOrDefault<IAccountService>()?.CurrentUser;

        #endregion


        /// <summary>
        /// Runs on the UI thread via IUiHelper. A null message means initial fill or post-submit
        /// reset and uses DefaultEmail. A real message uses the override first, else the new
        /// account's canonical user name.
        /// </summary>
        private async void ResetFields(AccountInfoChangedMessage changes)
        {
            await this.Resolve<IUiHelper>().Dispatch(() =>
            {
                Description = null;
                TicketNumber = null;
                IncludeLogs = false;
                if (_optionalEmailAutoPopulated)
                {
                    if (changes == null)
                    {
                        Email = DefaultEmail;
                    }
                    else
                    {
                        Email = _emailOverride ?? changes.Data?.CanonicalUserName;
                    }
                }
            }).ConfigureAwait(false);
        }

        private async Task Submit()
        {
            string fullDescription = string.Empty;
            fullDescription += string.IsNullOrEmpty(TicketNumber) ? string.Empty : "Existing Ticket Number: " + TicketNumber + Environment.NewLine + Environment.NewLine;
            fullDescription += string.IsNullOrEmpty(Email) ? string.Empty : "Optional Email: " + Email + Environment.NewLine + Environment.NewLine;
            fullDescription += "Message:" + Environment.NewLine + Description;
            IContactWrapper feedback = this.Resolve<IContactWrapper>();
            // The sender identity is the account user, or the literal "NotLoggedIn" when no one is
            // signed in.
            string email = this.Resolve<IAccountService>().CurrentUser ?? "NotLoggedIn";
            // An empty Email field falls back to DefaultEmail, so the optional address may still
            // be filled even when the user cleared it.
            string optionalEmail = string.IsNullOrEmpty(Email) ? DefaultEmail : Email;

            // A timeout is logged at Info and any other failure at Warn. Neither one stops the
            // submission; only the logs that exist afterwards are sent.
            if (_waitForLogsTask is not null)
            {
                try
                {
                    await _waitForLogsTask.ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, "Excluding specialty logs when contacting support after timeout");
                }
                catch (Exception e)
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Excluding specialty logs when contacting support after unexpected error: {e}");
                }
            }

            // Only log files that exist at submit time are attached. The troubleshooting log is
            // checked only after the wait task, when one was supplied, has been awaited above.
            if (IncludeLogs)
            {
                List<string> files = new List<string>();

                // Resolves to the Logs folder under the app's local data folder, file
                // VelneLor.log.
                string appLocalLogPath = Path.Combine(
                    this.Resolve<IInformation>().LocalApplicationDataFolder,
                    $"Logs{Path.DirectorySeparatorChar}VelneLor.log");
                if (File.Exists(VelneLorCommon.ServiceLogPath))
                {
                    files.Add(VelneLorCommon.ServiceLogPath);
                }
                if (File.Exists(VelneLorCommon.ConnectionLogPath))
                {
                    files.Add(VelneLorCommon.ConnectionLogPath);
                }
                if (File.Exists(appLocalLogPath))
                {
                    files.Add(appLocalLogPath);
                }
                if (_waitForLogsTask is not null && File.Exists(VelneLorCommon.TroubleshootingDiagnosticsLogPath))
                {
                    files.Add(VelneLorCommon.TroubleshootingDiagnosticsLogPath);
                }
                // All collected paths go under the single key "attachment", even when the list is
                // empty.
                Dictionary<string, IEnumerable<string>> additionalFiles = new Dictionary<string, IEnumerable<string>>();
                additionalFiles["attachment"] = files;
                // The two Initialize overloads differ only in the attachments dictionary; the
                // overload without logs sends none.
                feedback.Initialize(
                    email, optionalEmail, fullDescription,
                    additionalFiles,
                    ContactViewType.ToContactTypes(), "https://api.vendor.example/contact");
            }
            else
            {
                feedback.Initialize(
                    email, optionalEmail, fullDescription,
                    ContactViewType.ToContactTypes(), "https://api.vendor.example/contact");
            }

            // Task.Run moves the send off the calling thread. TrySendFeedback turns any exception
            // into false, so this await does not throw for send failures.
            bool feedbackSent = await Task.Run(() => TrySendFeedback(feedback)).ConfigureAwait(false);

            // The overlay is cleared whether or not sending succeeded.
            await this.Resolve<IOverlayLayer>().Clear(DrasaVo.Core.Interfaces.Overlays.SendingContact).ConfigureAwait(false);
            if (feedbackSent)
            {
                // On success the screen closes first, then the fields are reset so a reopened form
                // is blank. The notification is dispatched to the UI thread, and the Bug type gets
                // its own wording.
                await this.Resolve<ISecondaryLayer>().Close(this).ConfigureAwait(false);
                ResetFields(null);
                this.Resolve<IUiHelper>().DispatchAsync(() => this.Resolve<INotificationLayer>().Show(ContactViewType == ContactSupportViewType.Bug
                    ? Resources.BugReportSent
                    : Resources.RequestSentCheckInbox));
            }
            else
            {
                this.Resolve<IUiHelper>().DispatchAsync(() =>
                    this.Resolve<INotificationLayer>()
                        .Show(ContactViewType == ContactSupportViewType.Bug
                            ? Resources.ReportFailedTryAgain
                            : Resources.RequestFailedTryAgain));
            }
        }


        /// <summary>
        /// Used as the command handler. The overlay is shown before Submit so it stays visible
        /// through both the log wait and the send.
        /// </summary>
        private async void SubmitAsync()
        {
            await this.Resolve<IOverlayLayer>().Show(DrasaVo.Core.Interfaces.Overlays.SendingContact, this).ConfigureAwait(false);
            await Submit().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false for a null wrapper, or when PushToApi throws, in which case the exception
        /// is logged at Warn.
        /// </summary>
        private bool TrySendFeedback(IContactWrapper feedback)
        {
            if (feedback is not null)
            {
                try
                {
                    feedback.PushToApi();
                    this.Resolve<ILogger>().Log(AlertLevels.Debug, $"Submitted feedback type {feedback.ContactType} with {feedback} files attached.");
                    return true;
                }
                catch (Exception e)
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Warn, $"Failed to send feedback to TeltaLix API: {e}");
                    return false;
                }
            }
            return false;
        }

        private static void HandleEmailUpdate(object sender, Catel.Data.AdvancedPropertyChangedEventArgs e)
        {
            ContactSupportViewModel vm = sender as ContactSupportViewModel;
            if (vm is null)
            {
                return;
            }

            if (e.PropertyName == EmailProperty.Name)
            {
                //email does not matter so we dont need to check it/dont return false
                if (string.IsNullOrEmpty(e.NewValue?.ToString()))
                {
                    vm.EmailIsValid = true;
                    return;
                }
                try
                {
                    var addr = new MailAddress(vm.Email);
                    vm.EmailIsValid = addr.Address == vm.Email;
                }
                catch
                {
                    vm.EmailIsValid = false;
                }
            }
        }
    }

    public static class ContactSupportViewTypeExtensionMethods
    {
        /// <summary>
        /// FeatureRequest and any value not listed both map to Feedback.
        /// </summary>
        public static ContactTypes ToContactTypes(this ContactSupportViewType viewType)
        {
            switch (viewType)
            {
                case ContactSupportViewType.Bug:
                    return ContactTypes.Bug;
                case ContactSupportViewType.FeatureRequest:
                    return ContactTypes.Feedback;
                case ContactSupportViewType.Support:
                    return ContactTypes.Support;
                default:
                    return ContactTypes.Feedback;
            }
        }
    }
}
