/*
 * Starts and stops the WPF tray application. A static constructor registers a few core services.
 * Startup then sets up file and Sentry logging, upgrades saved UI settings, fills the service
 * locator with utilities and helpers, and makes sure a second launch hands off to the instance
 * already running. After that it shows the main window and starts IPC. It waits for the IPC
 * connection before it initializes services, reads the crash report setting, runs upgrades and
 * builds the jump list. The crash report flag is shared between the settings message handler and
 * the Sentry enabled provider, and exit stops IPC before closing the Sentry session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.WebAPIs;
using WelleRo.Networking;
using WelleRo.Settings;
using WelleRo.Threading;
using WelleRo.Utilities;
using WelleRo.WindowsUtils;
using CybeDex;
using CybeDex.ConnectionPerApp;
using Hardcodet.Wpf.TaskbarNotification;
using Log;
using ServiceManager.Classes;
using ServiceManager.Interfaces;
using DrasaVo.Core;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Ipc;
using DrasaVo.Core.Legacy;
using DrasaVo.Core.Services;
using DrasaVo.Core.Upgrades;
using DrasaVo.Messages;
using SettingsMessages = DrasaVo.Messages.SettingsMessages;


namespace DrasaVo
{
    public partial class App : Application
    {
        /// <summary>
        /// Captured once when the type initializes; the unhandled exception handler subtracts it
        /// from the current time so the crash report carries the app's uptime.
        /// </summary>
        private static readonly DateTime AppStartTime = DateTime.UtcNow;
        /// <summary>
        /// Assigned inside InitializeLog and later handed to ServiceRepairManager; it stays null if
        /// log setup throws before the assignment.
        /// </summary>
        private static string _logFilePath;
        private JumpList _jumpList;

        /// <summary>
        /// Resolved on every access rather than cached, so these work only after the static
        /// constructor has registered IInformation and InitializeLog has registered ILogger.
        /// </summary>
        private static IInformation Information => ServiceLocator.Default.ResolveType<IInformation>();
        private static ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();

        private InstallTapIpcMessageHandler _installTapIpcMessageHandler;

        /// <summary>
        /// Holds the last command-line switch that contains jumpList; a duplicate launch forwards
        /// it to the instance already running.
        /// </summary>
        private string _jumpListCommand;
        /// <summary>
        /// Kept in a field so the named event stays referenced for the life of the app, because the
        /// first instance waits on it in a loop.
        /// </summary>
        private EventWaitHandle _newInstanceLaunchedEventWaitHandle;
        private Dictionary<string, string> _upgradeDictionary;

        private ConnectionFailureModalHandler _connectionFailureModalHandler;
        private LanguageSynchronizer _languageSynchronizer;
        private ConnectionStatusToastHandler _toaster;
        private ServiceRepairManager _serviceRepairManager;

        /// <summary>
        /// Serializes crash report toggles so that two setting messages cannot interleave a Sentry
        /// shutdown with a restart.
        /// </summary>
        private static readonly object SettingsRefreshLockObject = new object();
        /// <summary>
        /// 1 means crash reports are enabled and 0 means disabled. An int is used so the Sentry
        /// provider can read it with Volatile from any thread. It starts at 1, so crashes during
        /// startup are reported before any settings are loaded.
        /// </summary>
        private static int _uiCrashReportsEnabled = 1; // Volatile, use Volatile.Read() and Volatile.Write();

        // Derive from Services
        private IpcClientManager IpcManager => this.Resolve<IpcClientManager>();
        private IServiceRepair ServiceRepair => this.Resolve<IServiceRepair>();
        private IUiHelper UiHelper => this.Resolve<IUiHelper>();
        private IUiSettings UiSettings => this.Resolve<IUiSettings>();

        /// <summary>
        /// Runs before any instance member, so crash reporting, information and service repair can
        /// already be resolved when OnStartup calls InitializeLog, which reads Information to build
        /// the log path.
        /// </summary>
        static App()
        {
            var serviceLocator = ServiceLocator.Default;
            serviceLocator.RegisterNewInstance<ICrashReportManager, CrashReportManager>();
            serviceLocator.RegisterNewInstance<IInformation, WelleRo.TeltaLix.Information>();
            serviceLocator.RegisterNewInstance<IServiceRepair, ServiceManager.Classes.ServiceRepair>();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Log(AlertLevels.Debug, "Exiting application");

            // A failure while stopping IPC or disposing the jump list is only logged, so the
            // finally block still closes the Sentry session normally.
            try
            {
                IpcManager.StopIpc();
                _jumpList?.Dispose();
            }
            catch (Exception ex)
            {
                var message = $"Error while shutting down: {ex}";
                Logger.Log(AlertLevels.Error, message, ex);
            }
            finally
            {
                base.OnExit(e);

                // NOTE: Session heartbeat can Startup/Shutdown as user requests without ending session.
                SentryLogger.CloseSessionAsNormal();

                Logger.Log(AlertLevels.System, $"Sentry Session: CLOSED");

                SentryLogger.Shutdown();
            }
        }

        /// <summary>
        /// Being async void, this has no caller to observe a failure; the catch below logs any
        /// exception and rethrows it.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Hooked before logging is set up so that crashes anywhere later in startup still
            // produce a crash report and close the Sentry session.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // Must come before every Logger access below, because Logger resolves the ILogger that
            // InitializeLog registers.
            InitializeLog();

            try
            {
                var serviceLocator = ServiceLocator.Default;
                // Registered first because the UiSettings property on the next lines resolves
                // IUiSettings.
                serviceLocator.RegisterInstance<IUiSettings>(DrasaVo.Properties.Settings.Default);

                Logger.Log(AlertLevels.Debug, "Upgrading UI settings");
                using (new ScopedSynchronizationContext())
                {
                    // Waited on synchronously so that every later step sees settings that are
                    // already upgraded.
                    UiSettings.ForcefullyUpgradeSettingsIfNeeded(Logger).Wait();
                }

                // Old file cleanup runs on the thread pool and is not awaited; a fault there is
                // only logged.
                Task.Run(() => SettingsExtensionMethods.DeleteOldFiles(Logger)).LogTaskFault(Logger, "UiDeleteOldFilesTask");

                Logger.Log(AlertLevels.Debug, "Registering utilities");
                serviceLocator.RegisterNewInstance<IFileUtilities, FileUtilities>();
                serviceLocator.RegisterNewInstance<IGeneralUtilities, GeneralUtilities>();
                serviceLocator.RegisterNewInstance<IImageUtilities, ImageUtilities>();
                serviceLocator.RegisterNewInstance<IRegistryUtilities, RegistryUtilities>();
                serviceLocator.RegisterNewInstance<IWindowsPackageManagerUtilities, WindowsPackageManagerUtilities>();

                Logger.Log(AlertLevels.Debug, "Registering helpers");
                // Created directly so that its Connected event can be wired to broadcast an
                // IpcConnectedMessage before anything resolves the instance.
                var ipcManager = new IpcClientManager();
                ipcManager.Connected += MessageWithoutData<IpcConnectedMessage>.Send;
                serviceLocator.RegisterInstance(ipcManager);

                serviceLocator.RegisterNewInstance<IUiHelper, UiHelper>();
                serviceLocator.RegisterNewInstance<IAnimationHelper, AnimationHelper>();
                serviceLocator.RegisterNewInstance<IModalOverlayHelper, ModalOverlayHelper>();
                serviceLocator.RegisterNewInstance<IAvailability, Availability>();
                serviceLocator.RegisterNewInstance<ICrypto, Crypto>();
                serviceLocator.RegisterNewInstance<IUrls, Urls>();
                serviceLocator.RegisterNewInstance<IWindowsInformation, WindowsInformation>();
                serviceLocator.RegisterType<IContactWrapper, ContactWrapper>(RegistrationType.Transient);

                // Must run before the instance check, because a duplicate instance forwards the
                // jump list command parsed here.
                ProcessCliArgs(Environment.GetCommandLineArgs());
                // False means another process owns the named event. This process has already
                // signalled it and asked to terminate, so startup stops here.
                if (!HandleMultipleAppInstances())
                {
                    Logger.Log(AlertLevels.Debug, "Cancelling app initialization as a result of multi-app detection and/or processing.");
                    UiHelper.TerminateApp();
                    return;
                }

                _languageSynchronizer = new LanguageSynchronizer();

                serviceLocator.RegisterNewInstance<IAppScanner, AppScanner>();

                Logger.Log(AlertLevels.Debug, "Creating UI services");
                serviceLocator.RegisterNewInstance<IServicesManager, ServicesManager>();
                serviceLocator.RegisterNewInstance<DrasaVo.ViewModels.Onboarding.ILoginViewModel, DrasaVo.ViewModels.Onboarding.LoginViewModel>();

                _connectionFailureModalHandler = new ConnectionFailureModalHandler();
                _installTapIpcMessageHandler = new InstallTapIpcMessageHandler();
                _toaster = new ConnectionStatusToastHandler();

                // Show main window
                await UiHelper.ShowApplicationWindow();

                // Setup IPC and wait until the service is available
                Logger.Log(AlertLevels.Debug, "Initializing IPC");
                // Constructed before IPC starts and receives the log path captured by
                // InitializeLog.
                _serviceRepairManager = new ServiceRepairManager(IpcManager, _logFilePath);
                await IpcManager.StartIpc();
                // Startup pauses here until the IPC client reports a connection, so the services
                // below are initialized only after the connection exists.
                await IpcManager.ConnectedWaitEvent.WaitOneAsync();
                Logger.Log(AlertLevels.Debug, "IPC initialized");

                // Load services
                Logger.Log(AlertLevels.Debug, "Initializing services");
                await this.Resolve<IServicesManager>().Initialize();

                var settingsService = ServiceLocator.Default.ResolveOrDefault<ISimpleSettingsService>();
                // If no settings service is registered, the flag becomes 0 and crash reports are
                // treated as disabled.
                Volatile.Write(ref _uiCrashReportsEnabled, settingsService != null && settingsService.CrashReportsAreEnabled ? 1 : 0);

                // Registered after the initial value is written, so later setting changes replace
                // that value rather than race with it.
                SettingsMessages.CrashReportsAreEnabledChangedMessage.Register(this, OnCrashReportsAreEnabledChanged);

                Logger.Log(AlertLevels.Debug, "Services initialized");

                _upgradeDictionary = new UpgradeHandler().Upgrade();

                // Get Connection Log Object Instance 

                ServiceLocator.Default.RegisterInstance<IConnectionLog>(new ConnectionLog
                {
                    Enabled = this.Resolve<ISimpleSettingsService>().ConnectionLogIsEnabled
                });

                Logger.Log(AlertLevels.Debug, "Initializing jump list");
                // If the entry assembly is unavailable, the null-conditional passes null as the
                // location.
                _jumpList = new JumpList(
                    Current,
                    Assembly.GetEntryAssembly()?.Location
                );

                // Both keys must exist in the application resources; FindResource throws for a
                // missing key, and that exception lands in the catch below.
                _jumpList.Initialize((TaskbarIcon)FindResource("TrayIcon"), (ContextMenu)FindResource("SystemTrayMenu"));
                Logger.Log(AlertLevels.Debug, "Application startup completed");
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, $"Error while starting UI: {ex}");
                // Rethrown after logging so that a startup failure is not swallowed.
                throw;
            }

            this.Resolve<ILogger>().Log(AlertLevels.Debug, "VelneLor initialized");

            base.OnStartup(e);
        }

        /// <summary>
        /// Stores the new flag for the Sentry provider. It then shuts Sentry down when reports are
        /// disabled while it is active, or restarts it when they are enabled while it is inactive.
        /// When Sentry already matches the setting, only the flag changes.
        /// </summary>
        private void OnCrashReportsAreEnabledChanged(SettingsMessages.CrashReportsAreEnabledChangedMessage msg)
        {
            using (Logger.LogicalScope())
            {
                lock (SettingsRefreshLockObject)
                {
                    Volatile.Write(ref _uiCrashReportsEnabled, msg.Data ? 1 : 0);

                    if (!msg.Data && SentryLogger.SentryActive)
                    {
                        // Shutdown a valid Active Sentry Session.
                        Logger.Log(AlertLevels.System, "Sentry reporting: Disabling...");
                        SentryLogger.CloseSessionAsNormal();
                        SentryLogger.Shutdown();
                        Logger.Log(AlertLevels.System, "Sentry reporting: Disabled");
                    }
                    else if (msg.Data && !SentryLogger.SentryActive)
                    {
                        // Try to restart the Sentry Session.
                        Logger.Log(AlertLevels.System, "Sentry reporting: Enabling...");
                        // Initialized with null here, whereas InitializeLog passes the log file
                        // path.
                        SentryLogger.Initialize(null);
                        SentryLogger.StartSession();
                        Logger.Log(AlertLevels.System, "Sentry reporting: Enabled");
                    }
                }
            }
        }

        /// <summary>
        /// Any failure is caught and written to the console and the logger, so a broken log setup
        /// does not stop startup.
        /// </summary>
        private static void InitializeLog()
        {
            try
            {
                // Attach FileLogger to ServiceLocator's
                ServiceLocator.Default.RegisterInstance<ILogger>(FileLogger.Instance);

                // Give the SentryLogger a method to tell it when crash reports are enabled.
                Log.SentryLogger.SetEnabledProvider(() => { return Volatile.Read(ref _uiCrashReportsEnabled) != 0; });

                // Configure the FileLogger...
                var logFileName = $"{Information.AssemblyName}.log";
                // Example: an assembly name of App gives the path
                // LocalApplicationDataFolder\Logs\App.log.
                var logFilePath = Path.Combine(Information.LocalApplicationDataFolder, "Logs", logFileName);
                _logFilePath = logFilePath;
                // The third argument works out to 10 × 1024 × 1024 = 10,485,760, which is 10 MiB.
                FileLogger.Configure(logFilePath, 0, 10 * 1024 * 1024);

                // Configure the SentryLogger.
                Log.SentryLogger.Initialize(logFilePath);
                // The session starts immediately so that crashes during the rest of startup are
                // attributed to it.
                Log.SentryLogger.StartSession();

                Logger.Log(AlertLevels.Debug, $"Logging to '{logFilePath}'");
                Logger.Log(AlertLevels.Debug, $"{Information.AssemblyName} starting");
                Logger.Log(AlertLevels.Debug, $"VelneLor {Information.ApplicationVersionWithReleaseMode}");
            }
            catch (Exception ex)
            {
                var message = $"Error while initializing UI log: {ex}";
                System.Console.WriteLine($"(ERROR) {message}");
                Logger.Log(AlertLevels.Warning, message);
            }
        }

        private bool HandleMultipleAppInstances()
        {
            // The named event is shared across processes. newInstance is true only in the process
            // that created it, which makes that process the primary instance. With AutoReset, each
            // Set releases a single wait and then resets.
            _newInstanceLaunchedEventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "E4C270E2-13EF-4276-A78F-7CC470863050", out var newInstance);

            if (!newInstance)
            {
                Logger.Log(AlertLevels.Info, "Notifying existing instance to show itself");

                // Wakes the primary instance's DisplayMainWindowWhenSignaled loop so that it shows
                // its window.
                _newInstanceLaunchedEventWaitHandle.Set();

                Logger.Log(AlertLevels.Info, "Performing actions if jump list command was selected");
                JumpList.Trigger(_jumpListCommand);

                Logger.Log(AlertLevels.Info, "Exiting after detecting another running instance");
                UiHelper.TerminateApp();

                return false;
            }

            // Started without being awaited; because the token can never be cancelled, the loop
            // runs for the whole life of the process.
            DisplayMainWindowWhenSignaled(_newInstanceLaunchedEventWaitHandle, CancellationToken.None).LogTaskFault(Logger, "DisplayMainWindowWhenSignaled");

            return true;
        }

        /// <summary>
        /// Shows the main window each time a later launch signals the event. Because of
        /// ConfigureAwait(false), the code after each wait may run on a pool thread rather than the
        /// UI thread, and a failure to show the window is only logged.
        /// </summary>
        private async Task DisplayMainWindowWhenSignaled(EventWaitHandle signalHandle, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await signalHandle.WaitOneAsync().ConfigureAwait(false);

                UiHelper.ShowApplicationWindow().LogTaskFault(Logger, "DisplayMainWindowWhenSignaled_ShowMainWindow");
            }
        }

        /// <summary>
        /// Only switches that start with -- are considered. Leading dashes are stripped, key=value
        /// switches are skipped, and any remaining switch that contains jumpList is stored, with
        /// the last one winning. For example, --jumpListConnect stores jumpListConnect, while
        /// --jumpList=x is ignored.
        /// </summary>
        private void ProcessCliArgs(string[] args)
        {
            // args[0] should always be path to VelneLor.exe. Everything after this is optional CLI switches
            if (args.Length > 1)
            {
                foreach (var arg in args)
                {
                    if (arg.StartsWith("--"))
                    {
                        var currentArg = arg.TrimStart('-');

                        if (currentArg.Contains("="))
                        {
                            continue;
                        }

                        if (currentArg.Contains("jumpList"))
                        {
                            _jumpListCommand = currentArg;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the message, writes a crash report with the uptime, tags the exception for Sentry,
        /// logs it and then closes the session as crashed. Exception objects that are not of type
        /// Exception are ignored.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                Core.NativeMethods.ShowTopMostMessageBox(exception.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.Resolve<ICrashReportManager>().GenerateCrashReport(exception, DateTime.UtcNow - AppStartTime);
                SentryExceptionExtensions.SetSentryMechanism(exception, "generic", null, false);
                Logger.Log(AlertLevels.Error, $"Exception: {exception}", exception);
                Log.SentryLogger.CloseSessionAsCrashed();
                Log.SentryLogger.Shutdown();
            }
        }

        //---------------------
        // LOGIN EMITTERS
        //---------------------

        private void UpdateJumpListOnAuthenticationStateChange()
        {
            // _jumpList is assigned only at the end of OnStartup, so this dispatch needs startup
            // to have finished first.
            UiHelper.Dispatch(_jumpList.Update);
        }
        
        //---------------------
        // CONNECTION EMITTERS
        //---------------------

        private void UpdateJumpListOnConnectionStateChange()
        {
            UiHelper.Dispatch(_jumpList.Update);
        }

        private void LaunchMainWindowIfNotLoggedIn()
        {
            Logger.Log(AlertLevels.Debug, $"Start time logged-in-detection running...");

            // Only refreshes the jump list through the UI dispatcher; like the handlers above, it
            // needs _jumpList to be set.
            UiHelper.Dispatch(_jumpList.Update);
        }
    }
}
