/*
 * Exposes the service's operations to client applications over WCF and relays notifications from
 * the VPN manager back to every subscribed client through its callback channel. A static
 * constructor attaches static handlers to the manager's events. Each handler hands its event data
 * to ForEachSubscriber, which calls one callback method on every client held in the static
 * IPCSubscribers dictionary. Clients enter that dictionary through Subscribe, keyed by their WCF
 * session id, and leave it through Unsubscribe or automatically when a callback to them throws.
 * The other operations resolve a service from the Catel ServiceLocator and forward the call,
 * logging failures and then rethrowing, swallowing them or returning a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ComponentModel;
using Log;
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Interfaces;
using QuaveVia.Interfaces;
using System.Linq;
using WelleRo.Threading;
using IPC;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.Enums;
using CybeDex.Enums;
using WelleRo.Networking.Wifi;
using CybeDex.Classes;
using Catel.IoC;
using WelleRo.Utilities.Diagnostics;
using WelleRo.Utilities.Diagnostics.Tests;
using QuaveVia.Properties;

namespace QuaveVia
{
    /// <summary>
    /// PerSession gives each client session its own IPCServer instance, and Multiple lets calls run
    /// concurrently, so state shared across clients is kept in static members.
    /// IncludeExceptionDetailInFaults sends exception details to the client inside faults, which is
    /// what callers receive when the operations below log and rethrow.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public sealed class IPCServer : IIPCServer, IDisposable
    {
        /// <summary>
        /// Signature of SubscriberAddedEvent, which Subscribe raises with the session's instance as
        /// sender and an empty EventArgs.
        /// </summary>
        public delegate void SubscriberAddedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Shared by all session instances. It maps a WCF session id to the callback channel of the
        /// client that subscribed on that session. ConcurrentDictionary lets publish handlers and
        /// service calls add and remove entries at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IIPCServerCallback> IPCSubscribers = new ConcurrentDictionary<string, IIPCServerCallback>();

        /// <summary>
        /// Each of these properties asks the service locator again on every access instead of
        /// caching, so it returns whatever is registered at the moment of use.
        /// </summary>
        private static ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();
        private static IConnectionLog ConnectionLog => ServiceLocator.Default.ResolveType<IConnectionLog>();
        private static IAnalytics Analytics => ServiceLocator.Default.ResolveType<IAnalytics>();
        private static IVelneLorManager VpnManager => ServiceLocator.Default.ResolveType<IVelneLorManager>();
        private static IPerAppListManager PerAppListManager => ServiceLocator.Default.ResolveType<IPerAppListManager>();
        private static IAuthManager AuthManager => ServiceLocator.Default.ResolveType<IAuthManager>();

        /// <summary>
        /// Set only by Dispose(true), and used only to make repeated Dispose calls do nothing.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Runs once per process before the type is first used, so the event wiring happens once no
        /// matter how many sessions are created. The static handlers are never detached. Both
        /// ConnectionErrorEvent and ConnectionErrorPublishEvent are routed to
        /// PublishConnectionError.
        /// </summary>
        static IPCServer()
        {
            VpnManager.ConnectionErrorEvent += PublishConnectionError;
            VpnManager.AccountSettingsPublishEvent += PublishAccountSettings;
            VpnManager.ConnectionLogUpdatePublishEvent += PublishConnectionLogUpdate;
            VpnManager.ConnectionInformationPublished += PublishConnectionInformation;
            VpnManager.AuthenticationStatePublishEvent += PublishAuthenticationState;
            VpnManager.AuthenticationErrorPublishEvent += PublishAuthenticationError;
            VpnManager.KillSwitchStateChangedPublishEvent += PublishKillSwitchStateChanged;
            VpnManager.UpdateDownloadProgressChangedPublishEvent += PublishUpdateDownloadProgressChanged;
            VpnManager.UpdateDownloadCompletedPublishEvent += PublishUpdateDownloadCompleted;
            VpnManager.GetAvailableUpdateSpecCompletedPublishEvent += PublishGetAvailableUpdateSpecCompleted;
            VpnManager.GetAvailableUpdateSpecErrorPublishEvent += PublishGetAvailableUpdateSpecErrored;
            VpnManager.GetOptimizedMtuCompletedEvent += PublishGetOptimizedMtuCompleted;
            VpnManager.GetOptimizedMtuErrorEvent += PublishGetOptimizedMtuErrored;
            VpnManager.ServiceStopPublishEvent += PublishServiceStop;
            VpnManager.ConnectionErrorPublishEvent += PublishConnectionError;
            VpnManager.UpgradeAvailablePublishEvent += PublishUpgradeAvailable;
            VpnManager.PropertyChangedPublishEvent += PublishPropertyChanged;
            VpnManager.PingCompletedPublishEvent += PublishPingCompleted;
            VpnManager.UpdateAppsListFromFileSystemCompleted += PublishUpdateAppsListFromFileSystemCompleted;
            VpnManager.UpdateAppsListFromFileSystemError += PublishUpdateAppsListFromFileSystemError;
            VpnManager.TapInstallFromUiRequestedEvent += PublishTapInstallFromUIRequested;
            VpnManager.TroubleshootingStatusUpdated += PublishAutomaticTroubleshootingUpdate;
        }

        /// <summary>
        /// Number of client sessions currently registered, readable without a session instance.
        /// </summary>
        public static int SubscriberCount => IPCSubscribers.Count;

        /// <summary>
        /// Sends one notification to every subscriber. It loops over a ToArray snapshot, so entries
        /// can be removed during the loop without disturbing it. A subscriber whose action throws
        /// is removed from the dictionary, and the kill switch state is then re-evaluated. This
        /// also applies when the exception comes from the Debug log line inside the action.
        /// Example: with three subscribers where the second one's channel throws, the first and
        /// third still receive the call and the count drops to two.
        /// </summary>
        private static void ForEachSubscriber(Action<IIPCServerCallback> action)
        {
            // With no subscribers the action never runs, so GetAppLanguage keeps its null result.
            if (IPCSubscribers.Count == 0)
            {
                Logger.Log(AlertLevels.Debug, "No subscribers registered...");
                return;
            }

            Array.ForEach(IPCSubscribers.ToArray(), c =>
            {
                try
                {
                    action(c.Value);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, $"Exception sending to client ({ex.GetType()}); removing connection from subscription list");

                    IIPCServerCallback result;
                    // TryRemove can fail if another thread, such as Unsubscribe or another publish
                    // loop, removed the same session first.
                    if (!IPCSubscribers.TryRemove(c.Key, out result))
                    {
                        Logger.Log(AlertLevels.Error, "Failed to remove subscriber... {0} subscribers remain", IPCSubscribers.Count);
                    }
                    else
                    {
                        // Logged at Debug once the last subscriber is gone, and at Error while
                        // others remain.
                        Logger.Log(IPCSubscribers.Count == 0 ? AlertLevels.Debug : AlertLevels.Error,
                            "Removed subscriber, {0} subscribers remain", IPCSubscribers.Count);

                        // This is the same follow-up that Unsubscribe performs after a successful
                        // removal.
                        VpnManager.UpdateKillSwitchState(string.Empty);
                    }
                }
            });
        }

        /// <summary>
        /// Static, so its handlers hear about new subscribers from every session instance.
        /// </summary>
        public static event SubscriberAddedEventHandler SubscriberAddedEvent;

        /// <summary>
        /// Both properties read OperationContext.Current, which exists only while a client
        /// operation is executing, so they are used only inside Subscribe and Unsubscribe.
        /// </summary>
        private static IIPCServerCallback CurrentSubscriber => OperationContext.Current.GetCallbackChannel<IIPCServerCallback>();

        private static string CurrentSessionId => OperationContext.Current.SessionId;

        /// <summary>
        /// Forwards account settings only when the value is the concrete AccountSettingsBag,
        /// because the callback takes that type. Any other IAccountSettingsBag implementation is
        /// logged as a warning and dropped. A null value is logged as an error and nothing is sent.
        /// </summary>
        private static void PublishAccountSettings(object sender, IAccountSettingsBag accountSettingsBag)
        {
            if (accountSettingsBag != null)
            {
                if (accountSettingsBag is AccountSettingsBag)
                {
                    // In this handler and every Publish handler below, the outer catch sees only
                    // exceptions raised outside the per-subscriber actions, because
                    // ForEachSubscriber catches those itself.
                    try
                    {
                        ForEachSubscriber(c =>
                        {
                            c.OnAccountSettingsChange((AccountSettingsBag)accountSettingsBag);
                            Logger.Log(AlertLevels.Debug, $"Called OnAccountSettingsChange on subscriber {c.GUID}");
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
                    }
                }
                else
                {
                    Logger.Log(AlertLevels.Warning, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} called with settings that cannot be serialized for IPC.");
                }
            }
            else
            {
                Logger.Log(AlertLevels.Error, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} called when the settings are null or empty.");
            }
        }

        /// <summary>
        /// Only the LogEntry from the event args is sent to clients, not the args object.
        /// </summary>
        private static void PublishConnectionLogUpdate(object sender, ConnectionLogUpdateArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnConnectionLogUpdated(e.LogEntry);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishConnectionLogUpdate)} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// The whole ConnectionInformationEventArgs is sent. The log line writes "null" when
        /// PublicIP is null so that formatting it cannot throw.
        /// </summary>
        private static void PublishConnectionInformation(object sender, ConnectionInformationEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnConnectionStateUpdate(e);
                    Logger.Log(AlertLevels.Debug, $"Called OnConnectionStateUpdate with '{e.ConnectionState}' IP: {e.PublicIP?.ToString() ?? "null"} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// The args carry both old and new authentication state, and clients receive the full args.
        /// </summary>
        private static void PublishAuthenticationState(object sender, AuthenticationStateEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnAuthenticationStateUpdate(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishAuthenticationState)} with old state {e.OldState}, new state {e.NewState} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishAuthenticationError(object sender, AuthenticationErrorEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnAuthenticationError(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishAuthenticationError)} with error: {e.Error} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Forwards the kill switch change to clients. IsActive is logged as the new state.
        /// </summary>
        private static void PublishKillSwitchStateChanged(object sender, KillSwitchStateChangedEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnKillSwitchStateChanged(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishKillSwitchStateChanged)} with new state: {e.IsActive} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Called once per progress event raised by the manager, so every client gets each
        /// percentage step.
        /// </summary>
        private static void PublishUpdateDownloadProgressChanged(object sender, UpdateDownloadProgressChangedEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnUpdateDownloadProgressChanged(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishUpdateDownloadProgressChanged)} with new progress: {e.PercentComplete} for version {e.TargetVersion} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishUpdateDownloadCompleted(object sender, UpdateDownloadCompletedEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnUpdateDownloadCompleted(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishUpdateDownloadCompleted)} with new status: {e.Success} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// The ternary picks a log message that does not read ReleaseSpec.Version when the spec is
        /// null. Without it, formatting the message would throw inside the action and the
        /// subscriber would be dropped even though the callback succeeded.
        /// </summary>
        private static void PublishGetAvailableUpdateSpecCompleted(object sender, GetAvailableUpdateSpecCompletedEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnGetAvailableUpdateSpecCompleted(e);
                    Logger.Log(AlertLevels.Debug, e.ReleaseSpec != null
                        ? $"Called {nameof(PublishGetAvailableUpdateSpecCompleted)} with '{e.ReleaseSpec.Version}' on subscriber {c.GUID}"
                        : $"Called {nameof(PublishGetAvailableUpdateSpecCompleted)} with null spec on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishGetAvailableUpdateSpecErrored(object sender, GetAvailableUpdateSpecErrorEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnGetAvailableUpdateSpecErrored(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishGetAvailableUpdateSpecErrored)} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// As with the update spec handler, a null UpdatedAppList selects the message that does not
        /// depend on it. The args are still forwarded to clients.
        /// </summary>
        private static void PublishUpdateAppsListFromFileSystemCompleted(object sender, UpdateAppsListFromFileSystemCompletedEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnUpdateAppsListFromFileSystemCompleted(e);
                    Logger.Log(AlertLevels.Debug, e.UpdatedAppList != null
                        ? $"Called {nameof(PublishUpdateAppsListFromFileSystemCompleted)} on subscriber {c.GUID}"
                        : $"Called {nameof(PublishUpdateAppsListFromFileSystemCompleted)} with null spec on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Also called directly by UpdateAppsListFromFileSystem, with a null sender, when its
        /// background scan throws.
        /// </summary>
        private static void PublishUpdateAppsListFromFileSystemError(object sender, UpdateAppsListFromFileSystemErrorEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnUpdateAppsListFromFileSystemError(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishUpdateAppsListFromFileSystemError)} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishGetOptimizedMtuCompleted(object sender, GetOptimizedMtuCompletedEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnGetOptimizedMtuCompleted(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishGetOptimizedMtuCompleted)} with '{e.OptimizedMtu}' MTU on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishGetOptimizedMtuErrored(object sender, GetOptimizedMtuErrorEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnGetOptimizedMtuErrored(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishGetOptimizedMtuErrored)} on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Clients receive the stop reason from the args. That reason is also logged per
        /// subscriber.
        /// </summary>
        private static void PublishServiceStop(object sender, ServiceStopEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnServiceStop(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishServiceStop)} with '{e.Reason}' on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Receives both connection error events wired in the static constructor. Each client gets
        /// the args, and the error code is logged.
        /// </summary>
        private static void PublishConnectionError(object sender, ConnectionErrorEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnConnectionError(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishConnectionError)} with error code '{e.ConnectionError.Code}' on subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishUpgradeAvailable(object sender, UpgradeAvailableEventArgs e)
        {
            try
            {
                // The args are logged once before the loop through TraceMessage, in addition to
                // the Debug line written per subscriber.
                Logger.Log(AlertLevels.Debug, new TraceMessage($"{e}").ToString());
                ForEachSubscriber(c =>
                {
                    c.OnUpgradeAvailable(e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishUpgradeAvailable)} with '{e.NewVersionNumber}' on subscriber {c.GUID}; upgrade EXE path is '{e.UpgradePath}'");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        private static void PublishPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Only the property name string is sent to clients, not the
                // PropertyChangedEventArgs object.
                var localEvent = e.PropertyName;
                ForEachSubscriber(c =>
                {
                    c.OnPropertyChanged(localEvent);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishPropertyChanged)} with '{localEvent}'");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Unlike the other handlers, the first parameter is the pinged VPNServer itself. It is
        /// passed to clients together with the ping result.
        /// </summary>
        private static void PublishPingCompleted(VPNServer server, PingEventArgs e)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnVpnServerPingCompleted(server, e);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishPingCompleted)} with {e.RoundTripTime}ms for '{server}'");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Takes three plain strings instead of a sender and args pair, and forwards them to each
        /// client unchanged.
        /// </summary>
        private static void PublishTapInstallFromUIRequested(string descPrefix, string hardwareId, string infPath)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnTapInstallFromUIRequested(descPrefix, hardwareId, infPath);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishTapInstallFromUIRequested)}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// The update pairs an overall Status with a list of per-Protocol statuses and is passed
        /// through unchanged.
        /// </summary>
        private static void PublishAutomaticTroubleshootingUpdate(object sender, Tuple<Status, List<Tuple<Protocol, Status>>> update)
        {
            try
            {
                ForEachSubscriber(c =>
                {
                    c.OnAutomaticTroubleshootingUpdate(update);
                    Logger.Log(AlertLevels.Debug, $"Called {nameof(PublishAutomaticTroubleshootingUpdate)}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
            }
        }

        /// <summary>
        /// Registers the calling client's callback channel under its session id and returns the
        /// service's application version. A version mismatch is only logged, and the client is
        /// still registered. Example: client "2.0.1" against service "2.0.2" logs an Error line and
        /// carries on. The body runs under a lock on the shared dictionary, so concurrent Subscribe
        /// calls run one at a time. Any exception is logged and swallowed, and the version is still
        /// returned.
        /// </summary>
        public string Subscribe(string clientVersion)
        {
            lock (IPCSubscribers)
            {
                try
                {
                    Logger.Log(AlertLevels.Debug, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} called");

                    var release = ServiceLocator.Default.ResolveType<IInformation>();
                    var serviceVersion = release.ApplicationVersion.ToString();
                    // The comparison is an exact string match of the client's text against the
                    // ApplicationVersion ToString result.
                    if (clientVersion != serviceVersion)
                    {
                        Logger.Log(AlertLevels.Error, $"Client version: {clientVersion}; Service version: {serviceVersion}");
                    }

                    var subscriber = CurrentSubscriber;
                    // TryAdd returns false when this session is already registered. The first
                    // channel is then kept, and none of the follow-up steps run again.
                    if (IPCSubscribers.TryAdd(CurrentSessionId, subscriber))
                    {
                        // Raised before the connection log entry and the state publish, and only
                        // for a newly added session.
                        SubscriberAddedEvent?.Invoke(this, new EventArgs());

                        Logger.Log(AlertLevels.Debug, $"New subscriber registered. SessionId: {CurrentSessionId}; ClientID: {subscriber.GUID}. Total subscribers is now {IPCSubscribers.Count}");
                        ConnectionLog.Add(ConnectionLogEvent.ServiceAppStarted, CurrentSessionId);

                        // Must come after TryAdd. The full state reaches clients only through the
                        // Publish handlers, which iterate the dictionary, so the new client is
                        // included only once it is in it.
                        RequestAllStatusNotifications();

                        ServiceLocator.Default.ResolveType<IUpdatesManager>().Check();

                        // GetAppLanguage polls every subscriber, including the one just added. A
                        // null result, meaning no subscriber reported a language, is still written
                        // and saved.
                        var settings = this.GetServiceLocator().ResolveType<IServiceSettings>();
                        settings.UiLanguage = GetAppLanguage();
                        settings.Save();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
                }
            }

            // Service(Application) Version check
            var information = ServiceLocator.Default.ResolveType<IInformation>();
            // Resolved again outside the lock and returned even when registration was skipped or
            // threw.
            return information.ApplicationVersion.ToString();
        }

        /// <summary>
        /// Removes the calling session's subscriber. Returns false if the session was not
        /// registered or if anything throws. On success it re-evaluates the kill switch state, as
        /// ForEachSubscriber does after dropping a failed client. The lock is taken on this
        /// session's instance, not on the dictionary that Subscribe locks.
        /// </summary>
        public bool Unsubscribe()
        {
            lock (this)
            {
                try
                {
                    Logger.Log(AlertLevels.Debug, $"Removing subscriber. SessionId: {CurrentSessionId}");

                    // ServiceAppStopped is recorded before the removal attempt, so it is logged
                    // even when the session was never registered.
                    ConnectionLog.Add(ConnectionLogEvent.ServiceAppStopped, CurrentSessionId);

                    IIPCServerCallback result = CurrentSubscriber;
                    // The entry is looked up only by session id, and TryRemove overwrites result
                    // with whatever was stored.
                    if (!IPCSubscribers.TryRemove(CurrentSessionId, out result))
                    {
                        Logger.Log(AlertLevels.Error, $"Failed to remove subscriber. {IPCSubscribers.Count} subscribers remain");
                        return false;
                    }

                    // Same level rule as in ForEachSubscriber: Debug when none remain, Error
                    // otherwise.
                    Logger.Log(IPCSubscribers.Count == 0 ? AlertLevels.Debug : AlertLevels.Error, $"Removed subscriber. {IPCSubscribers.Count} subscribers remain");
                    VpnManager.UpdateKillSwitchState(string.Empty);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Fatal, $"Exception: {ex}");
                    return false;
                }
            }
        }

        public bool ClearCredentials()
        {
            var authManager = ServiceLocator.Default.ResolveType<IAuthManager>();
            return authManager.ClearCredentials();
        }

        public void BeginRefreshAccountSettings(bool forceUpdate = false)
        {
            var authManager = ServiceLocator.Default.ResolveType<IAuthManager>();
            authManager.RefreshAccountSettings(forceUpdate);
        }

        /// <summary>
        /// Starts the asynchronous reset-password call and blocks on Result until it completes,
        /// inside a ScopedSynchronizationContext scope. A faulted task reaches the caller as an
        /// AggregateException thrown by Result.
        /// </summary>
        public bool CallResetPasswordApi(string username)
        {
            using (new ScopedSynchronizationContext())
            {
                var serviceApiCaller = this.GetServiceLocator().ResolveType<IServiceApiCaller>();
                return serviceApiCaller.CallResetPasswordApi(username).Result;
            }
        }

        /// <summary>
        /// The settings dictionary is handed to the auth manager unchanged.
        /// </summary>
        public void UpgradeSettings(Dictionary<string, string> settings)
        {
            Logger.Log(AlertLevels.Debug, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} called on service");
            var authManager = ServiceLocator.Default.ResolveType<IAuthManager>();
            authManager.UpgradeSettings(settings);
        }

        /// <summary>
        /// Asks the manager to connect with false as the second argument.
        /// BeginFindAndConnectToFastestServer makes the same call with true.
        /// </summary>
        public void Connect(FenlatecConnectCause cause)
        {
            VpnManager.Connect(cause, false);
        }

        public void Disconnect(FenlatecDisconnectCause cause)
        {
            Logger.Log(AlertLevels.Debug, $"{System.Reflection.MethodBase.GetCurrentMethod().Name}: Calling disconnect with cause {cause}");
            VpnManager.Disconnect(cause);
        }

        public void QueueNewAnalyticsEvent(VelneLorAnalyticsEvents eventName, Dictionary<string, object> properties)
        {
            Analytics.RecordEvent(eventName, properties);
        }

        /// <summary>
        /// Logs the failure together with the url and rethrows, so the client receives a fault
        /// instead of a null url.
        /// </summary>
        public string UrlWithSingleUseToken(string url)
        {
            try
            {
                var authManager = ServiceLocator.Default.ResolveType<IAuthManager>();
                return authManager.GetUrlWithSingleUseToken(url);
            }
            catch(Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} failed for url ={url} with exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Returns the auth manager's current state. A failure is logged and rethrown as a fault.
        /// </summary>
        public AuthenticationState GetAuthenticationState()
        {
            try
            {
                return AuthManager.CurrentAuthState;
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} failed with exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Reads the stored username from service settings, and rethrows after logging if that
        /// fails.
        /// </summary>
        public string GetUsername()
        {
            try
            {
                return ServiceLocator.Default.ResolveType<IServiceSettings>().Username;
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} failed with exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// The password is passed on exactly as the caller encoded it. On failure the log names the
        /// user but not the password.
        /// </summary>
        public bool SetCredentials(string username, string encodedPassword)
        {
            try
            {
                var authManager = ServiceLocator.Default.ResolveType<IAuthManager>();
                return authManager.SetCredentials(username, encodedPassword);
            }
            catch(Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} failed for user {username} with exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Adds the entry through the ICollection&lt;ConnectionLogEntry&gt; view of the connection
        /// log. An IConnectionLog implementation without that interface would make this cast throw
        /// InvalidCastException.
        /// </summary>
        public void AppendEventToConnectionLog(ConnectionLogEntry connectionLogEntry)
        {
            ((ICollection<ConnectionLogEntry>)ConnectionLog).Add(connectionLogEntry);
        }

        public void BeginClearConnectionLog()
        {
            ConnectionLog.Clear();
        }

        /// <summary>
        /// Also called from Subscribe. The resulting state reaches clients through the callback
        /// handlers, not as a return value.
        /// </summary>
        public void RequestAllStatusNotifications()
        {
            VpnManager.PublishFullState();
        }

        /// <summary>
        /// Returns nothing to the caller. Update results can reach clients only through manager
        /// events wired in the static constructor, such as
        /// GetAvailableUpdateSpecCompletedPublishEvent.
        /// </summary>
        public void BeginCheckForUpdate()
        {
            ServiceLocator.Default.ResolveType<IUpdatesManager>().GetAvailableUpdateSpec();
        }

        public void BeginUpdateDownload(SerializableReleaseSpec release)
        {
            ServiceLocator.Default.ResolveType<IUpdatesManager>().DownloadUpdate(release);
        }

        public void BeginOptimizeMtuTest()
        {
            VpnManager?.BeginOptimizeMtuTest();
        }

        public void CancelOptimizeMtuTest()
        {
            VpnManager?.CancelOptimizeMtuTest();
        }

        /// <summary>
        /// Fire-and-forget. The property is set on a thread-pool task and true is returned at once,
        /// whatever the outcome. An exception inside the task is neither logged here nor reported
        /// to the caller.
        /// </summary>
        public bool SetProperty(string property, object value)
        {
            Task.Run(() =>
            {
                var propertiesManager = ServiceLocator.Default.ResolveType<IServicePropertiesManager>();
                propertiesManager.SetProperty(property, value);
            });
            return true;
        }

        /// <summary>
        /// Unlike SetProperty, this runs synchronously, and any failure is logged with the property
        /// name and rethrown as a fault.
        /// </summary>
        public object GetProperty(string property)
        {
            try
            {
                var propertiesManager = ServiceLocator.Default.ResolveType<IServicePropertiesManager>();
                object propertyValue = propertiesManager.GetProperty(property);
                return propertyValue;
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} '{property}' failed. Exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Returns at once while the scan runs on a thread-pool task. On failure the error is
        /// broadcast to every subscriber by calling the Publish handler directly with a null sender
        /// and empty args, so clients are notified as if the manager had raised the event.
        /// </summary>
        public void UpdateAppsListFromFileSystem()
        {
            Logger.Log(AlertLevels.Debug, $"Called {System.Reflection.MethodBase.GetCurrentMethod().Name}");

            Task.Run(() =>
            {
                try
                {
                    PerAppListManager.UpdateAppsListFromFileSystem();
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Warning, $"{nameof(UpdateAppsListFromFileSystem)} failed with error {ex}");
                    PublishUpdateAppsListFromFileSystemError(null, new UpdateAppsListFromFileSystemErrorEventArgs());
                }
            });
        }

        /// <summary>
        /// messageBody defaults to empty and withLogs to true. Exceptions are logged and rethrown
        /// to the client.
        /// </summary>
        public bool ProcessCrashReports(string userAppDataPath, string messageBody = "", bool withLogs = true)
        {
            try
            {
                return VpnManager.ProcessCrashReports(userAppDataPath, messageBody, withLogs);
            }
            catch(Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"ProcessCrashReports failed with exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Never throws to the client, because any failure reading known SSIDs yields an empty
        /// list. Callers therefore cannot tell "no known networks" from "lookup failed".
        /// </summary>
        public List<string> GetNetworkSsidListing()
        {
            try
            {
                return Profiles.FetchKnownNetworkSsids();
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"Error fetching known SSIDs from registry: {ex}");
            }

            return new List<string>();
        }

        /// <summary>
        /// Errors are logged as warnings and swallowed. Ping results reach clients through
        /// PublishPingCompleted.
        /// </summary>
        public void BeginPingServers(List<VPNServer> servers)
        {
            try
            {
                VpnManager.PingServers(servers);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"Error pinging servers: {ex}");
            }
        }

        public void BeginFindAndConnectToFastestServer(FenlatecConnectCause cause)
        {
            VpnManager.Connect(cause, true);
        }

        /// <summary>
        /// Returns false both when the manager declines the request and when it throws.
        /// </summary>
        public bool SendTroubleshootingRequest(Request request)
        {
            try
            {
                return VpnManager.TryTroubleshootingRequest(request);
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Warning, $"Error starting connection troubleshooting: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Reads each subscriber's Language property over its callback channel. The last non-null
        /// value seen wins, and null is returned if no client reports one. The order of a
        /// ConcurrentDictionary snapshot is not defined, so when two clients report different
        /// languages, which one is saved is not fixed. A client whose property read throws is
        /// removed, like any failed send.
        /// </summary>
        private string GetAppLanguage()
        {
            string userLanguage = null;
            try
            {
                // The service does not track the connect application's language,
                // so ask all the currently subscribed connect apps for it.
                ForEachSubscriber(c =>
                {
                    string connectAppLanguage = c.Language;
                    if (connectAppLanguage != null)
                    {
                        userLanguage = connectAppLanguage;
                    }

                    Logger.Log(AlertLevels.Debug, $"Retrieved Language {connectAppLanguage} from subscriber {c.GUID}");
                });
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Fatal, $"{System.Reflection.MethodBase.GetCurrentMethod().Name} Exception: {ex}");
            }

            return userLanguage;
        }

        #region IDisposable Members
        /// <summary>
        /// Only marks the instance disposed and suppresses finalization. It releases nothing and
        /// leaves this session's entry in IPCSubscribers. Calls after the first do nothing.
        /// </summary>
        public void Dispose()
        {
            // suppress finalization of this disposed instance
            if (isDisposed != true)
                Dispose(true);
        }

        private void Dispose(bool doDispose)
        {
            // With false nothing happens. The only caller here passes true.
            if (doDispose)
            {
                GC.SuppressFinalize(this);
                isDisposed = true;
            }
        }
        #endregion
    }
}
