/*
 * Writes crash reports for the UI process and asks the service to process pending ones. When crash
 * reports are enabled in settings, GenerateCrashReport writes a report file under the local
 * application data folder. The file holds the exception plus login, connection, protocol, server
 * and connection-count details taken from services resolved at crash time. The constructor
 * subscribes to account-info changes. The first such message sends an IPC request to process
 * pending reports and then unsubscribes, and Dispose removes the subscription if it never fired.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using JaltaVan.Channels;
using CybeDex.Enums;
using IPC.Messages;
using WelleRo.WebAPIs.TeltaLix;
using DrasaVo.Messages;

namespace DrasaVo.Core
{
    public class CrashReportManager : ICrashReportManager
    {
        /// <summary>
        /// Set on the first Dispose(bool) call so the subscription is removed at most once.
        /// </summary>
        private bool _isDisposed;

        public CrashReportManager()
        {
            AccountInfoChangedMessage.Register(this, HandleAccountInfoChangedMessage);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Throws only for a null exception. IInformation and ILogger are resolved before the try,
        /// so failures there reach the caller; anything failing while building or writing the
        /// report is logged as a warning and swallowed.
        /// </summary>
        public void GenerateCrashReport(Exception crashingException, TimeSpan appRunTime)
        {
            if (crashingException == null)
            {
                throw new ArgumentNullException("crashingException");
            }

            var info = this.Resolve<IInformation>();

            var logger = this.Resolve<ILogger>();
            try
            {
                // A missing settings service counts as disabled, so no report is written.
                bool wasEnabled = this.ResolveOrDefault<ISimpleSettingsService>()?.CrashReportsAreEnabled ?? false;

                if (wasEnabled)
                {
                    // Each service comes from ResolveOrDefault, so a missing one yields fallback
                    // entries such as "Unknown" or "None" instead of failing the report.
                    var loginState = this.ResolveOrDefault<IAccountService>()?.IsLoggedIn ?? false;
                    var protocol = this.ResolveOrDefault<ISimpleSettingsService>()?.SelectedProtocol;
                    var server = this.ResolveOrDefault<IServersService>()?.CurrentServer;
                    var connectionService = this.ResolveOrDefault<IConnectionService>();
                    var counts = connectionService?.ConnectionCounts;
                    var state = connectionService?.ConnectionState.Status;
                    // AppDuration is whole seconds with the fraction truncated, e.g. a run time of
                    // 90.7 seconds is recorded as "90".
                    var crashReport = new CrashReport(info.LocalApplicationDataFolder, crashingException, null,
                        new Dictionary<string, string>
                        {
                            {"CrashedProcess", "UI" },
                            {"AppDuration", ((int)appRunTime.TotalSeconds).ToString()},
                            {"LoginState", loginState ? "LoggedIn" : "LoggedOut" },
                            {"ConnectionState", state?.GetEnumDescription() ?? "Unknown"},
                            {"Protocol", protocol?.GetEnumDescription() ?? "Unknown"},
                            {"Server", server?.Location ?? "None" },
                            {"ConnectAttempts", counts?.ConnectionAttempts.ToString() ?? "Unknown" },
                            {"ConnectFails", counts?.ConnectionFails.ToString() ?? "Unknown" },
                            {"ConnectSuccesses", counts?.ConnectionSuccesses.ToString() ?? "Unknown" },
                            {"Disconnects", counts?.Disconnects.ToString() ?? "Unknown" }
                        });

                    crashReport.WriteCrashReportFile();
                }
            }
            catch (Exception e)
            {
                logger.Log(AlertLevels.Warning, $"Exception caught while processing Crash Report log: {e}");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    AccountInfoChangedMessage.Unregister(this, HandleAccountInfoChangedMessage);
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Processing the pending crash reports has to wait until the account information
        /// is available. This method listens for the message that tells us the account
        /// information has arrived, triggers the processing once and then stops listening.
        /// </summary>
        /// <param name="_msg">The account-info-changed message.</param>
        private void HandleAccountInfoChangedMessage(AccountInfoChangedMessage _msg)
        {
            var logger = this.Resolve<ILogger>();
            logger.Log(AlertLevels.Informational, "Triggering crash-report processing");
            TriggerCrashReportProcessing();
            // Unregistering after the call makes later account-info changes skip processing. The
            // returned task is not awaited, so this runs while the request may still be pending.
            AccountInfoChangedMessage.Unregister(this, HandleAccountInfoChangedMessage);
        }

        /// <summary>
        /// Asks the service to process the crash reports that haven't been processed yet.
        /// </summary>
        /// <returns>The asynchronous task.</returns>
        private async Task TriggerCrashReportProcessing()
        {
            var communicator = this.Resolve<ICommunicator>();
            var systemInfo = this.Resolve<IInformation>();
            var logger = this.Resolve<ILogger>();
            try
            {
                // Waits up to one minute for the send. A timeout or any other exception from it is
                // logged as a warning and not rethrown.
                await communicator.Send<ProcessCrashReportsRequestIpcMessage>(
                        new ProcessCrashReportsRequestIpcMessage(systemInfo.LocalApplicationDataFolder),
                        CancellationToken.None, TimeSpan.FromMinutes(1.0))
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                logger.Log(AlertLevels.Warning, $"Triggering crash-report processing timed out");
            }
            catch (Exception e)
            {
                logger.Log(AlertLevels.Warning, $"Failed to trigger crash-report processing: {e}");
            }
        }
    }
}
