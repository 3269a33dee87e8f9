using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using IPC;
using IPC.Messages.Account;
using JaltaVan.Channels;
using Tests.WelleRo;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The service as a child process (mono-service in the foreground, so its end is seen), on a
    /// pipe and data folder of its own, so that no test touches this machine's service or its
    /// state: the settings IPC_PIPE_NAME, COMMON_APPLICATION_DATA, API_BASE_ADDRESS and
    /// OpenVpnManagementPort, in
    /// <see cref="Environment"/>, which every program run here gets. The interface's end of the pipe is <see cref="Client"/>.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The service's program, QuaveVia.exe beside the tests.
        /// </summary>
        public static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaveVia.exe");

        private Process _service;

        public ServiceHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            PipeName = "velnelor-test-" + Guid.NewGuid().ToString("N");
            // The web API at a free port of this machine, where nothing answers unless a test
            // starts the backend stand-in there.
            Environment = new Dictionary<string, string> { ["IPC_PIPE_NAME"] = PipeName, ["COMMON_APPLICATION_DATA"] = Folder,
                ["API_BASE_ADDRESS"] = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/",
                ["OpenVpnManagementPort"] = LocalHttpServer.FreePort().ToString() };
        }

        /// <summary>
        /// The service's data (settings, state and logs) go to its VelneLor folder.
        /// </summary>
        public string Folder { get; }

        public string PipeName { get; }

        public IDictionary<string, string> Environment { get; }

        public IpcClientManager Client { get; private set; }

        public ICommunicator Communicator => Client.Communicator;

        /// <summary>
        /// Starts the service with the given arguments (e.g. "--test") and connects to it.
        /// </summary>
        public async Task Start(params string[] arguments)
        {
            var output = Launch(arguments);
            await Connect(() => _service.HasExited ? $"the service exited with {_service.ExitCode}: {output}" : null);
        }

        /// <summary>
        /// Starts the service with the given arguments; its output is gathered in what it returns.
        /// </summary>
        public System.Text.StringBuilder Launch(params string[] arguments)
        {
            var start = StartInfo("mono-service", $"--no-daemon -l:{Path.Combine(Folder, "service.lock")} -d:{Folder} {Program} {string.Join(" ", arguments)}");
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            var output = new System.Text.StringBuilder();
            _service = Process.Start(start);
            _service.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            _service.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            _service.BeginOutputReadLine();
            _service.BeginErrorReadLine();
            return output;
        }

        public bool HasExited => _service?.HasExited ?? true;

        /// <summary>
        /// Connects <see cref="Client"/> to the service's pipe, trying until the service answers;
        /// <paramref name="failure"/> tells when to stop trying, and why.
        /// </summary>
        public async Task Connect(Func<string> failure)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var client = new IpcClientManager(TimeSpan.FromSeconds(1), PipeName);
                try
                {
                    await client.Start();
                    Client = client;
                    return;
                }
                catch (Exception) when (watch.Elapsed < Timeout && failure() == null)
                {
                    client.Dispose();
                    await Task.Delay(100);
                }
                catch (Exception ex)
                {
                    client.Dispose();
                    throw new InvalidOperationException($"The service did not answer on its pipe: {failure() ?? ex.Message}; see its log in {Folder}.", ex);
                }
            }
        }

        /// <summary>
        /// Completes with the first message of <typeparamref name="T"/> from the service that
        /// <paramref name="match"/> accepts; call it before sending what brings that message.
        /// </summary>
        /// <summary>
        /// Signs in as the backend stand-in's user "alice", as the interface does.
        /// </summary>
        public Task<LoginResponseIpcMessage> Login(string password = "correct horse")
        {
            var secure = new SecureString();
            password.ToList().ForEach(secure.AppendChar);
            return Communicator.Send<LoginRequestIpcMessage, LoginResponseIpcMessage>(
                new LoginRequestIpcMessage("alice", secure), CancellationToken.None, Timeout, Communicator.GetNewTag());
        }

        public Task<T> WaitFor<T>(Func<T, bool> match) where T : System.Runtime.Serialization.ISerializable
        {
            var received = new TaskCompletionSource<T>();
            Communicator.Register<T>(message => { if (match(message)) received.TrySetResult(message); });
            return Within(received.Task, typeof(T).Name);
        }

        /// <summary>
        /// The task's result, or a TimeoutException naming <paramref name="what"/> after <see cref="Timeout"/>.
        /// </summary>
        internal static async Task<T> Within<T>(Task<T> task, string what)
        {
            if (await Task.WhenAny(task, Task.Delay(Timeout)) != task)
            {
                throw new TimeoutException($"No {what} in {Timeout}.");
            }
            return await task;
        }

        internal static Task Within(Task task, string what) => Within(task.ContinueWith(t => { t.Wait(); return true; }), what);

        /// <summary>
        /// Stops the service as the service control manager does (TERM: OnStop) and waits for it.
        /// </summary>
        public void Stop()
        {
            Client?.Dispose();
            Client = null;
            if (_service != null && !_service.HasExited)
            {
                Run("kill", $"-TERM {_service.Id}");
                if (!_service.WaitForExit((int)Timeout.TotalMilliseconds))
                {
                    _service.Kill();
                }
                // A TERM that comes before mono-service handles it ends the process at once and
                // leaves its lock file, which would keep the next start from running.
                File.Delete(Path.Combine(Folder, "service.lock"));
            }
            _service = null;
        }

        /// <summary>
        /// Runs a program (a .exe beside the tests under mono) with <see cref="Environment"/>.
        /// </summary>
        public (int exitCode, string output) Run(string program, string arguments)
        {
            var start = program.EndsWith(".exe")
                ? StartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)}\" {arguments}")
                : StartInfo(program, arguments);
            start.RedirectStandardOutput = true;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Folder, true);
        }

        private ProcessStartInfo StartInfo(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Folder, UseShellExecute = false };
            foreach (var variable in Environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            return start;
        }
    }
}
