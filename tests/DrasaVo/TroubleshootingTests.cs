using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using CybeDex.Structs;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.ViewModels.AutomaticTroubleshooting;
using Tests.QuaveVia;
using Tests.WelleRo;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's troubleshooting wizard (made by its connection service) on the started
    /// service: an IKEv2 connect fails (nothing answers on the IKEv2 port), the service asks for
    /// troubleshooting, and OpenVPN connects through the stand-in openvpn. The wizard's screens are
    /// the overlay layer's, here the recording test double.
    /// </summary>
    public class TroubleshootingTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly RecordingOverlayLayer _overlays = RecordingOverlayLayer.Register();
        private readonly UiHost _ui;

        public TroubleshootingTests()
        {
            var service = new ServiceHost();
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            service.Environment["DefaultPortIKEv2"] = LocalHttpServer.FreePort().ToString();
            _ui = new UiHost(service);
        }

        /// <summary>
        /// A connection is ended first: a stopped service leaves its openvpn running.
        /// </summary>
        public void Dispose()
        {
            if (_ui.Ipc != null)
                _ui.Resolve<IConnectionService>().TryDisconnect(FenlatecDisconnectCause.UserInitiated).Wait();
            _ui.Dispose();
            _overlays.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task A_failed_connect_prompts_and_the_troubleshooting_finds_the_protocol_that_connects_then_disconnects()
        {
            await _ui.Start();
            await _ui.SignIn(Protocol.IKEv2);
            var prompt = _overlays.Shown(Overlays.TroubleShootConnectionStart);

            Assert.False(await _ui.Resolve<IConnectionService>().TryConnect(FenlatecConnectCause.ServerSelector, CancellationToken.None, ServiceHost.Timeout, server: new VpnServerInfo("Amsterdam 1")));
            var success = _overlays.Shown(Overlays.TroubleShootConnectionSuccess);
            ((PromptViewModel)await prompt).ContinueCommand.Execute(null);

            Assert.Null(await success);
            _backend.WaitForLine("vpn nl1.vpn.example alice closed");
            // The progress came between the prompt and the result.
            Assert.Equal(new[] { "Show TroubleShootConnectionStart", "Show TroubleShootConnectionProgress", "Clear TroubleShootConnectionStart", "Show TroubleShootConnectionSuccess" },
                _overlays.Calls.Where(call => call.Contains("TroubleShoot")).Take(4));
        }

        [Fact]
        public async Task A_declined_prompt_starts_no_troubleshooting()
        {
            await _ui.Start();
            await _ui.SignIn(Protocol.IKEv2);
            var prompt = _overlays.Shown(Overlays.TroubleShootConnectionStart);
            Assert.False(await _ui.Resolve<IConnectionService>().TryConnect(FenlatecConnectCause.ServerSelector, CancellationToken.None, ServiceHost.Timeout, server: new VpnServerInfo("Amsterdam 1")));

            ((PromptViewModel)await prompt).CancelCommand.Execute(null);

            await _overlays.Cleared(Overlays.TroubleShootConnectionProgress);
            Assert.Equal(new[] { "Show TroubleShootConnectionStart", "Clear TroubleShootConnectionStart", "Clear TroubleShootConnectionProgress" }, _overlays.Calls.Where(call => call.Contains("TroubleShoot")));
        }
    }
}
