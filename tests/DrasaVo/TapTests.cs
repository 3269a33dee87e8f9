using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using CybeDex.Structs;
using DrasaVo.Core.Services;
using Tests.QuaveVia;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The TAP adapter that the started service asks the interface to install when it connects
    /// with OpenVPN: the interface's handler installs it through the stand-in devcon (its devices in
    /// the state file TAP_STANDIN_STATE) and echoes the request. The stand-in devcon and the driver's
    /// inf go where both look for them, OpenVPN/ beside the programs (here the tests).
    /// </summary>
    public class TapTests : IDisposable
    {
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));
        private static readonly string Devcon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN", "util", "devcon.exe");
        private static readonly string Inf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN", "driver", "OemWin2k.inf");
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly UiHost _ui;
        private readonly string _devices;

        public TapTests()
        {
            var service = new ServiceHost();
            _devices = Path.Combine(service.Folder, "tap-state.txt");
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            service.Environment["TAP_STANDIN_STATE"] = _devices;
            _ui = new UiHost(service);
            foreach (var file in new[] { Devcon, Inf })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.Copy(Path.Combine(Bin, "OpenVPN", Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file)), file, true);
            }
        }

        /// <summary>
        /// A stopped service leaves its openvpn running: the connection is ended first.
        /// </summary>
        public void Dispose()
        {
            if (_ui.Ipc != null)
                _ui.Resolve<IConnectionService>().TryDisconnect(FenlatecDisconnectCause.UserInitiated).Wait();
            _ui.Dispose();
            _backend.Dispose();
            File.Delete(Devcon);
            Directory.Delete(Path.GetDirectoryName(Inf), true);
        }

        [Fact]
        public async Task The_interface_installs_the_adapter_the_service_asks_for_and_echoes_so_the_connect_goes_on()
        {
            await _ui.Start();
            await _ui.SignIn(Protocol.OpenVPN256);

            Assert.True(await _ui.Resolve<IConnectionService>().TryConnect(FenlatecConnectCause.ServerSelector, CancellationToken.None, ServiceHost.Timeout, server: new VpnServerInfo("Amsterdam 1")));

            Assert.Contains("device\tROOT\\NET\\0000\ttapvelnelor\tTrue\tTAP-VelneLor Adapter V9", File.ReadAllLines(_devices));
        }

        [Fact]
        public async Task A_failed_install_is_echoed_too_so_the_service_is_not_left_waiting()
        {
            File.Delete(Inf);
            await _ui.Start();
            await _ui.SignIn(Protocol.OpenVPN256);

            Assert.True(await _ui.Resolve<IConnectionService>().TryConnect(FenlatecConnectCause.ServerSelector, CancellationToken.None, ServiceHost.Timeout, server: new VpnServerInfo("Amsterdam 1")));

            Assert.DoesNotContain(File.Exists(_devices) ? File.ReadAllLines(_devices) : new string[0], line => line.StartsWith("device"));
        }
    }
}
