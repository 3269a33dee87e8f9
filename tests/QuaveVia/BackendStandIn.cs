using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Tests.WelleRo;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The backend stand-in (bin/api/api.exe, stubs/api) as a child process, on a free HTTP port
    /// and with its VPN servers on one free port; <see cref="Address"/> is its web API's address
    /// for the service's setting API_BASE_ADDRESS. Its output lines can be waited for.
    /// </summary>
    internal sealed class BackendStandIn : IDisposable
    {
        private static readonly string Program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "api", "api.exe"));
        private readonly List<string> _lines = new List<string>();
        private readonly Process _process;
        private readonly string _data;

        /// <param name="editData">Edits a copy of the stand-in's data folder that it is then given.</param>
        public BackendStandIn(Action<string> editData = null)
        {
            Address = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/";
            var data = "";
            if (editData != null)
            {
                _data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                var original = Data;
                foreach (var file in Directory.GetFiles(original, "*", SearchOption.AllDirectories))
                {
                    var copy = _data + file.Substring(original.Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
                editData(_data);
                data = $" --data \"{_data}\"";
            }
            VpnPort = LocalHttpServer.FreePort();
            var start = new ProcessStartInfo("mono", $"\"{Program}\" --port {new Uri(Address).Port} --vpn-port {VpnPort}{data}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, line) =>
            {
                lock (_lines)
                {
                    _lines.Add(line.Data);
                    Monitor.PulseAll(_lines);
                }
            };
            _process.BeginOutputReadLine();
            WaitForLine("api listening on");
        }

        public string Address { get; }

        /// <summary>
        /// The stand-in's data folder (bin/api/data).
        /// </summary>
        public static string Data => Path.Combine(Path.GetDirectoryName(Program), "data");

        /// <summary>
        /// The port of every VPN server, whatever the protocol.
        /// </summary>
        public int VpnPort { get; }

        /// <summary>
        /// Waits for an output line that holds the text (within the service's timeout).
        /// </summary>
        public void WaitForLine(string text)
        {
            var deadline = DateTime.UtcNow + ServiceHost.Timeout;
            lock (_lines)
            {
                while (!HasLine(text))
                {
                    if (DateTime.UtcNow > deadline || _process.HasExited)
                        throw new TimeoutException($"The backend stand-in wrote no \"{text}\"; it wrote:\n{string.Join("\n", _lines)}");
                    Monitor.Wait(_lines, TimeSpan.FromMilliseconds(200));
                }
            }
        }

        public bool HasLine(string text)
        {
            lock (_lines)
                return _lines.Any(line => line != null && line.Contains(text));
        }

        /// <summary>
        /// Ends the stand-in, as a backend that goes away does, with its VPN servers' connections.
        /// </summary>
        public void Stop()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            _process.Dispose();
            if (_data != null)
                Directory.Delete(_data, true);
        }
    }
}
