/*
 * Creates one instance of each application service, registers each in Catel's
 * ServiceLocator.Default under its interface, and initializes them together. Initialize runs
 * InitializeServices through a SingletonTask and logs the total time. WaitForInitialization
 * returns a completion source that InitializeServices sets in a finally block, so waiters are
 * released even when services fail. Every service's Initialize is started before any of them is
 * awaited, and they are then awaited in the order of the dictionary.
 */
using Catel.IoC;
using Catel.Messaging;
using WelleRo.Threading;
using WelleRo.Utilities;
using CybeDex.Structs;
using Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrasaVo.Messages;

namespace DrasaVo.Core.Services
{
    public class ServicesManager : IServicesManager, IInitializable
    {
        private readonly SingletonTask _initializationTask;
        private readonly TaskCompletionSource<object> _initializationTaskCompletionSource;

        private IAccountService AccountService { get; }
        private IConnectionService ConnectionService { get; }
        private ILaunchOnLoginService LaunchOnLoginService { get; }
        private IPublicWiFiProtectionService PublicWiFiProtectionService { get; }
        private IServersService ServersService { get; }
        private ISystemAlertService SystemAlertService { get; }
        private ISimpleSettingsService SimpleSettingsService { get; }
        private IUpdateService UpdateService { get; }

        /// <summary>
        /// Interface names paired with the same instances stored in the properties; used only to
        /// start initialization and to label log lines.
        /// </summary>
        private readonly IEnumerable<KeyValuePair<string, IInitializable>> _serviceNamePairs;

        public ServicesManager()
        {
            _initializationTask = new SingletonTask(InitializeServices);
            _initializationTaskCompletionSource = new TaskCompletionSource<object>();

            // All services are constructed here, before any is registered in the locator, so a
            // constructor here cannot resolve another of these services.
            _serviceNamePairs = new Dictionary<string, IInitializable>
            {
                { nameof(IAccountService), AccountService = new AccountService() },
                { nameof(IConnectionService), ConnectionService = new ConnectionService() },
                { nameof(ILaunchOnLoginService), LaunchOnLoginService = new LaunchOnLoginService() },
                { nameof(IPublicWiFiProtectionService), PublicWiFiProtectionService = new PublicWiFiProtectionService() },
                { nameof(IServersService), ServersService = new ServersService() },
                { nameof(ISimpleSettingsService), SimpleSettingsService = new SimpleSettingsService() },
                { nameof(ISystemAlertService), SystemAlertService = new SystemAlertService() },
                { nameof(IUpdateService), UpdateService = new UpdateService() },
            };

            // RegisterInstance infers its type argument from each property's interface type, so
            // lookups are keyed by the interface, not the concrete class.
            var locator = ServiceLocator.Default;
            locator.RegisterInstance(AccountService);
            locator.RegisterInstance(ConnectionService);
            locator.RegisterInstance(LaunchOnLoginService);
            locator.RegisterInstance(PublicWiFiProtectionService);
            locator.RegisterInstance(ServersService);
            locator.RegisterInstance(SystemAlertService);
            locator.RegisterInstance(SimpleSettingsService);
            locator.RegisterInstance(UpdateService);
        }

        /// <summary>
        /// If InitializeServices throws, the exception escapes the await and no completion time is
        /// logged.
        /// </summary>
        public async Task Initialize()
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            await _initializationTask.Execute();
            sw.Stop();

            ObjectExtensions.Resolve<ILogger>(this).Log(AlertLevels.Debug, $"Completed initialization of all services in {sw.Elapsed.TotalSeconds:N} seconds.");
        }

        /// <summary>
        /// Completes when InitializeServices finishes, whether the services succeeded or not; it is
        /// never faulted.
        /// </summary>
        public Task WaitForInitialization()
        {
            return _initializationTaskCompletionSource.Task;
        }

        private async Task InitializeServices()
        {
            var logger = ObjectExtensions.Resolve<ILogger>(this);
            var sw = new System.Diagnostics.Stopwatch();

            try
            {
                // ToList calls every service's Initialize up front so they run concurrently; the
                // loop below then only awaits them one by one.
                var serviceTasks = _serviceNamePairs.Select(pair => Tuple.Create(pair.Key, pair.Value.Initialize())).ToList();
                foreach (var task in serviceTasks)
                {
                    var serviceName = task.Item1;
                    var initTask = task.Item2;

                    try
                    {
                        // The stopwatch is restarted per service and reset in finally, so each log
                        // line shows how long this await blocked, not the service's own run time;
                        // a service that finished while an earlier one was awaited reports close
                        // to zero.
                        sw.Start();
                        logger.Log(AlertLevels.Info, $"Waiting for {serviceName} initialization...");
                        await initTask.ConfigureAwait(false);
                        sw.Stop();
                        logger.Log(AlertLevels.Debug, $"Completed wait for {serviceName} initialization in roughly {sw.Elapsed.TotalMilliseconds:N}ms");
                    }
                    catch (Exception ex)
                    {
                        // A failing service is logged and does not stop the remaining services
                        // from being awaited.
                        logger.Log(AlertLevels.Error, $"Error while waiting for {serviceName} to initialize: {ex}");
                    }
                    finally
                    {
                        sw.Reset();
                    }
                }
            }
            finally
            {
                // Runs even if a service's Initialize throws synchronously inside the Select,
                // which escapes the loop's per-service catch.
                _initializationTaskCompletionSource.TrySetResult(null);
            }
        }
    }
}
