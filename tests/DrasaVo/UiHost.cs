using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using Catel.Messaging;
using CybeDex.ConnectionPerApp;
using CybeDex.Enums;
using CybeDex.Structs;
using DrasaVo.Core;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Ipc;
using DrasaVo.Core.Services;
using DrasaVo.Enums;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Onboarding;
using IPC.Messages;
using JaltaVan.Channels;
using Log;
using ServiceManager.Interfaces;
using Tests.QuaveVia;
using WelleRo.Networking;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.WebAPIs;
using WelleRo.Utilities;
using WelleRo.WindowsUtils;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's classes made and joined as App.OnStartup makes and joins them, in this
    /// process, on the pipe of a started service (the setting IPC_PIPE_NAME); App itself and its
    /// window are WPF, which does not run here. <see cref="ServiceHost"/>'s settings are set in
    /// this process too, for what the interface starts.
    /// </summary>
    internal sealed class UiHost : IDisposable
    {
        private IpcClientManager _ipc;
        private LanguageSynchronizer _languageSynchronizer;
        private ConnectionStatusToastHandler _toaster;
        private readonly Dictionary<string, string> _earlierEnvironment = new Dictionary<string, string>();

        public UiHost(ServiceHost service)
        {
            Service = service;
            foreach (var variable in service.Environment)
            {
                _earlierEnvironment[variable.Key] = Environment.GetEnvironmentVariable(variable.Key);
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
        }

        public ServiceHost Service { get; }

        public IpcClientManager Ipc => _ipc;

        /// <summary>
        /// Starts the service (it answers on its pipe), then the interface on that pipe.
        /// </summary>
        public async Task Start(params string[] serviceArguments)
        {
            var output = Service.Launch(serviceArguments);
            await WhenPipeAnswers(() => Service.HasExited ? $"the service exited: {output}" : null);
            await StartInterface();
        }

        /// <summary>
        /// Waits until the service's pipe takes a connection, which it then closes: the service
        /// serves one interface at a time.
        /// </summary>
        public async Task WhenPipeAnswers(Func<string> failure)
        {
            var deadline = DateTime.UtcNow + ServiceHost.Timeout;
            while (true)
            {
                using (var pipe = new NamedPipeClientStream(".", Service.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    try
                    {
                        pipe.Connect(100);
                        return;
                    }
                    catch (Exception) when (DateTime.UtcNow < deadline && failure() == null)
                    {
                        await Task.Delay(100);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"The service did not answer on its pipe: {failure() ?? ex.Message}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// OnStartup's joins, in its order; the overlay and notification layers are the window's.
        /// </summary>
        public async Task StartInterface()
        {
            var locator = ServiceLocator.Default;
            locator.RegisterInstance<ILogger>(ConsoleLogger.Instance);
            locator.RegisterNewInstance<ICrashReportManager, CrashReportManager>();
            locator.RegisterNewInstance<IInformation, Information>();
            locator.RegisterNewInstance<IServiceRepair, global::ServiceManager.Classes.ServiceRepair>();
            locator.RegisterInstance<IUiSettings>(global::DrasaVo.Properties.Settings.Default);
            locator.RegisterNewInstance<IFileUtilities, FileUtilities>();
            locator.RegisterNewInstance<IRegistryUtilities, RegistryUtilities>();

            _ipc = new IpcClientManager();
            _ipc.Connected += MessageWithoutData<IpcConnectedMessage>.Send;
            locator.RegisterInstance(_ipc);
            locator.RegisterNewInstance<IUiHelper, UiHelper>();
            locator.RegisterNewInstance<IModalOverlayHelper, ModalOverlayHelper>();
            locator.RegisterNewInstance<IAvailability, Availability>();
            locator.RegisterNewInstance<ICrypto, Crypto>();
            locator.RegisterNewInstance<IUrls, Urls>();
            locator.RegisterNewInstance<IWindowsInformation, WindowsInformation>();
            locator.RegisterType<IContactWrapper, ContactWrapper>(RegistrationType.Transient);

            _languageSynchronizer = new LanguageSynchronizer();
            locator.RegisterNewInstance<IAppScanner, AppScanner>();
            locator.RegisterNewInstance<IServicesManager, ServicesManager>();
            locator.RegisterNewInstance<ILoginViewModel, LoginViewModel>();
            new ConnectionFailureModalHandler();
            _toaster = new ConnectionStatusToastHandler();
            new InstallTapIpcMessageHandler();
            // The window registers the secondary layer.
            locator.RegisterInstance<ISecondaryLayer>(new SecondaryLayerViewModel());

            new ServiceRepairManager(_ipc, Path.Combine(Service.Folder, "DrasaVo.log"));
            await ServiceHost.Within(_ipc.StartIpc(), "the pipe");
            await ServiceHost.Within(_ipc.ConnectedWaitEvent.WaitOneAsync(ServiceHost.Timeout), "the pipe");
            await ServiceHost.Within(locator.ResolveType<IServicesManager>().Initialize(), "the services' first state");
        }

        public T Resolve<T>() => ServiceLocator.Default.ResolveType<T>();

        /// <summary>
        /// Signs in the backend stand-in's "alice" through the account service, waits for her
        /// servers, and selects <paramref name="protocol"/> (the one the service connects with) as
        /// the interface's settings do, waiting for the service's echo.
        /// </summary>
        public async Task SignIn(Protocol? protocol = null)
        {
            var serverList = Next<ServerListUpdatedMessage, IReadOnlyList<VpnServerInfo>>(list => list?.Count == 3);
            Assert.Equal(LoginResult.Success, await Resolve<IAccountService>().Login("alice", Secure("correct horse")));
            await serverList;
            if (protocol == null)
            {
                return;
            }

            var communicator = Resolve<ICommunicator>();
            var echo = new TaskCompletionSource<bool>();
            Action<SettingPublishIpcMessage<Protocol>> handler = message =>
            {
                if (message.Setting == "VpnProtocol" && message.Value == protocol)
                    echo.TrySetResult(true);
            };
            communicator.Register(handler);
            await communicator.Send(new SettingPublishIpcMessage<Protocol>("VpnProtocol", protocol.Value), CancellationToken.None, ServiceHost.Timeout);
            await ServiceHost.Within(echo.Task, "the VpnProtocol echo");
            communicator.Unregister(handler);
        }

        /// <summary>
        /// Completes with the first UI message of <typeparamref name="TMessage"/> that
        /// <paramref name="match"/> accepts (sent with <paramref name="tag"/>); call it before what
        /// sends it.
        /// </summary>
        public static Task<TMessage> Next<TMessage, TData>(Func<TData, bool> match = null, object tag = null)
            where TMessage : MessageBase<TMessage, TData>, new()
        {
            var received = new TaskCompletionSource<TMessage>();
            Action<TMessage> handler = null;
            handler = message =>
            {
                if (match == null || match(message.Data))
                {
                    MessageBase<TMessage, TData>.Unregister(received, handler, tag);
                    received.TrySetResult(message);
                }
            };
            MessageBase<TMessage, TData>.Register(received, handler, tag);
            return ServiceHost.Within(received.Task, typeof(TMessage).Name);
        }

        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            text.ToList().ForEach(secure.AppendChar);
            return secure;
        }

        public void Dispose()
        {
            _languageSynchronizer?.Dispose();
            _toaster?.Dispose();
            _ipc?.StopIpc();
            _ipc?.Dispose();
            Service.Dispose();
            foreach (var variable in _earlierEnvironment)
            {
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
            ForgetMessageRegistrations();
        }

        /// <summary>
        /// The interface's objects stay registered for its messages while the process runs, as
        /// its one interface does; here each test starts another, so the earlier ones' are dropped,
        /// else their services would still act on the messages of the next (e.g. each would send
        /// a connect request of its own).
        /// </summary>
        private static void ForgetMessageRegistrations()
        {
            foreach (var type in new[] { typeof(MessageWithoutData<>).Assembly, typeof(UiHost).Assembly }.SelectMany(LoadableTypes))
            {
                for (var message = type.BaseType; message != null; message = message.BaseType)
                {
                    if (message.IsGenericType && !message.ContainsGenericParameters && message.GetGenericTypeDefinition() == typeof(MessageBase<,>))
                    {
                        var registrations = (IList)message.GetField("Registrations", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                        lock (registrations)
                        {
                            registrations.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The assembly's types that load here; those made on WPF's do not, under Mono.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
        }
    }
}
