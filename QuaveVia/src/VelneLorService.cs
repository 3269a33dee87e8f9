using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Catel.IoC;
using CybeDex;
using CybeDex.Classes;
using CybeDex.ConnectionPerApp;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.RouteManagement;
using IPC;
using Log;
using QuaveVia.Classes;
using QuaveVia.Enums;
using QuaveVia.Interfaces;
using QuaveVia.Properties;
using QuaveVia.TestMode;
using WelleRo.Networking;
using WelleRo.Networking.Tumbling;
using WelleRo.Networking.Wifi;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using WelleRo.WindowsUtils;

namespace QuaveVia
{
    /// <summary>
    /// The service "VelneLor": on start it registers in the service locator what the service's
    /// code resolves, makes the connection manager and the <see cref="VelneLorManager"/>, serves
    /// the IPC pipe and restores the last state; on stop or shutdown it publishes the stop and
    /// disposes them.
    /// </summary>
    public class VelneLorService : ServiceBase
    {
        public const string VelneLorServiceName = "VelneLor";

        /// <summary>
        /// The argument (to the program or to the start) that starts the service in test mode; the
        /// appSettings key TestMode = true does the same.
        /// </summary>
        public const string TestModeArgument = "--test";

        private readonly string[] _arguments;
        private IpcServerManager _ipcManager;
        private FenlatecConnectionManager _connectionManager;
        private VelneLorManager _velneLorManager;

        public VelneLorService(params string[] arguments)
        {
            ServiceName = VelneLorServiceName;
            CanShutdown = true;
            CanHandlePowerEvent = true;
            _arguments = arguments;
        }

        private ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();

        protected override void OnStart(string[] args)
        {
            var testMode = _arguments.Concat(args).Contains(TestModeArgument)
                || bool.TryParse(ConfigurationManager.AppSettings["TestMode"], out var testModeSetting) && testModeSetting;
            RegisterServices(testMode);
            Logger.Log(AlertLevels.Info, $"{ServiceName} starting{(testMode ? " in test mode" : "")}");

            try
            {
                _connectionManager = new FenlatecConnectionManager();
                ServiceLocator.Default.RegisterInstance<IFenlatecConnectionManager>(_connectionManager);
                // A restore in ServiceFullyStarted makes a Connection, which resolves the manager.
                _velneLorManager = new VelneLorManager();
                ServiceLocator.Default.RegisterInstance<IVelneLorManager>(_velneLorManager);

                _ipcManager.Start();
                _velneLorManager.ServiceFullyStarted();
            }
            catch (Exception ex)
            {
                // The service control manager only learns that the start failed.
                Logger.Log(AlertLevels.Fatal, $"{ServiceName} failed to start: {ex}");
                throw;
            }
        }

        protected override void OnStop()
        {
            Stop(ServiceStopReason.SCM);
        }

        protected override void OnShutdown()
        {
            Stop(ServiceStopReason.OSShutdown);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    PowerStatusMonitor.OnPowerEvent(PowerEventType.Suspending);
                    break;
                case PowerBroadcastStatus.ResumeAutomatic:
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                    PowerStatusMonitor.OnPowerEvent(PowerEventType.Resuming);
                    break;
            }
            return true;
        }

        private void Stop(ServiceStopReason reason)
        {
            Logger.Log(AlertLevels.Info, $"{ServiceName} stopping: {reason}");
            _velneLorManager.PublishServiceStop(new ServiceStopEventArgs(reason));
            _velneLorManager.Dispose();
            _connectionManager.Dispose();
            _ipcManager.Dispose();
        }

        /// <summary>
        /// Registers what the service's code resolves, in this order: the logger's path needs
        /// IInformation, the settings' defaults ask IVpnAppConfigEntries for ports, PerAppManager
        /// resolves the properties manager, IFileUtilities and IRouteHelper when made, and the IPC
        /// manager registers the ICommunicator that the VelneLorManager registers its handlers on.
        /// </summary>
        private void RegisterServices(bool testMode)
        {
            var serviceLocator = ServiceLocator.Default;
            serviceLocator.RegisterInstance<IInformation>(new Information());
            serviceLocator.RegisterInstance<IFileUtilities>(new FileUtilities());
            FileLogger.Configure(VelneLorCommon.ServiceLogPath);
            serviceLocator.RegisterInstance<ILogger>(FileLogger.Instance);
            serviceLocator.RegisterInstance<IAvailability>(new Availability());
            serviceLocator.RegisterInstance<IVpnAppConfigEntries>(new VpnAppConfigEntries());
            serviceLocator.RegisterInstance<IServiceSettings>(new ServiceSettings());
            serviceLocator.RegisterInstance<IServicePropertiesManager>(new ServicePropertiesManager());
            serviceLocator.RegisterInstance<IConnectionLog>(new ConnectionLog());
            serviceLocator.RegisterInstance<IFenlatecFeatureToggler>(new FenlatecFeatureToggler());
            // The setting IP_HELPER (an environment variable) names an assembly that stands in for
            // the IP Helper API (iphlpapi) with its INativeIpHelperRouteMethods.
            var ipHelper = Environment.GetEnvironmentVariable("IP_HELPER");
            serviceLocator.RegisterInstance<INativeIpHelperRouteMethods>(string.IsNullOrEmpty(ipHelper) ? new NativeIpHelperRouteMethods()
                : (INativeIpHelperRouteMethods)Activator.CreateInstance(Assembly.Load(ipHelper).GetTypes().First(typeof(INativeIpHelperRouteMethods).IsAssignableFrom)));
            serviceLocator.RegisterInstance<IRouteHelper>(new RouteHelper());
            serviceLocator.RegisterInstance<IAppScanner>(new AppScanner());
            serviceLocator.RegisterInstance<IPerAppListManager>(new PerAppListManager());
            serviceLocator.RegisterInstance<IPerAppManager>(new PerAppManager());
            serviceLocator.RegisterInstance<ITunnelIntegrityManager>(new TunnelIntegrityManager());
            serviceLocator.RegisterInstance<IFastestServerCalculator>(new FastestServerCalculator());
            serviceLocator.RegisterInstance<IConnectionFactory>(new ConnectionFactory());
            serviceLocator.RegisterInstance<IPersistentConnectionState>(new PersistentConnectionState());
            serviceLocator.RegisterInstance<IConnectionSelfMonitor>(new ConnectionSelfMonitor());
            // Each connection disposes its own power monitor.
            serviceLocator.RegisterType<IPowerStatusMonitor, PowerStatusMonitor>(RegistrationType.Transient);
            serviceLocator.RegisterInstance<INetworkStateMonitorFactory>(new NetworkStateMonitorFactory());
            serviceLocator.RegisterInstance<ITumblerManager>(new TumblerManager());
            // What the connectors resolve.
            serviceLocator.RegisterInstance<IConnectivityMonitor>(new ConnectivityMonitor());
            serviceLocator.RegisterInstance<IOpenVPNInterfaceManagerFactory>(new OpenVPNInterfaceManagerFactory());
            // No analytics service is in the tree (no MixPanel token, no event names): the
            // project's own no-op analytics stands in for it in both modes.
            serviceLocator.RegisterInstance<IVelneLorAnalytics>(new TestModeAnalytics());
            if (testMode)
            {
                serviceLocator.RegisterInstance<IVpnConnectorFactory>(new TestModeVpnConnectorFactory());
                serviceLocator.RegisterInstance<IDnsLeakProtectionManager>(new TestModeDnsLeakProtectionManager());
                serviceLocator.RegisterInstance<IServiceApiCaller>(new TestModeServiceApiCaller());
            }
            else
            {
                serviceLocator.RegisterInstance<IVpnConnectorFactory>(new VpnConnectorFactory());
                serviceLocator.RegisterInstance<IServiceApiCaller>(new ServiceApiCaller());
                serviceLocator.RegisterInstance<IDnsLeakProtectionManager>(new DnsLeakProtectionManager());
            }
            serviceLocator.RegisterInstance<IAccountSettingsProvider>(new AccountSettingsProvider());

            serviceLocator.RegisterInstance<IKillSwitchManager>(new KillSwitchManager());
            var updatesManager = new UpdatesManager();
            serviceLocator.RegisterInstance<IUpdatesManager>(updatesManager);
            serviceLocator.RegisterInstance<IReinstallHelper>(updatesManager);
            // The crash reports' contact form tells the system's version.
            serviceLocator.RegisterInstance<IWindowsInformation>(new WindowsInformation());
            serviceLocator.RegisterInstance<IUnknownWifiManager>(new UnknownWifiManager());
            // ----

            _ipcManager = new IpcServerManager(IpcConnectionManager.ConfiguredPipeName);
            serviceLocator.RegisterInstance<IIpcManager>(_ipcManager);
            // It registers its handlers on the ICommunicator, and signs in the saved user.
            serviceLocator.RegisterInstance<IAuthManager>(new AuthManager());
        }
    }
}
