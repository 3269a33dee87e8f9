/*
 * Checks the service's firewall protections by reading the state file whose path the service gets
 * through WFP_STANDIN_STATE. Each test starts the service and logs in, then changes settings over
 * the pipe as the interface does. Set waits for the service's echo of each setting. The filter
 * lines are then polled by Filters until they match or the timeout passes. The per-app tests also
 * send app lists and compare the merged list the service returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages;
using IPC.Messages.Connections;
using IPC.Messages.PerApp;
using Log;
using Newtonsoft.Json.Linq;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The started service's protections, through the pipe as the interface sets them, seen in the
    /// WFP stand-in's state file (WFP_STANDIN_STATE).
    /// </summary>
    public class ProtectionTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();

        public ProtectionTests()
        {
            ServiceLocator.Default.RegisterInstance<ICrypto>(new Crypto());
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _service.Environment["WFP_STANDIN_STATE"] = StateFile;
            _service.Environment["IP_HELPER"] = "Iphlpapi";
        }

        public void Dispose()
        {
            _service.Dispose();
            _backend.Dispose();
        }

        /// <summary>
        /// Starts the service and signs in on the backend stand-in.
        /// </summary>
        private async Task SignIn(params string[] arguments)
        {
            await _service.Start(arguments);
            await _service.Login();
        }

        /// <summary>
        /// Inside the service's own folder, so every test instance has its own state file.
        /// </summary>
        private string StateFile => Path.Combine(_service.Folder, "wfp-state.txt");

        [Fact]
        public async Task The_kill_switch_blocks_all_but_the_servers_loopback_and_LAN_and_the_LAN_too_when_LAN_traffic_is_killed()
        {
            await SignIn("--test");

            // SequenceEqual compares order too, so the block lines must precede the permits
            // exactly as listed.
            var blockAllButLoopbackAndServer = new[]
            {
                "filter block 1 0.0.0.0 0.0.0.0 0 -1",
                "filter block 1 ::  0 -1",
                "filter permit 10 127.0.0.1 255.0.0.0 0 -1",
                "filter permit 10 127.0.0.11 255.255.255.255 0 -1",
                "filter permit 10 127.0.0.12 255.255.255.255 0 -1",
                "filter permit 10 127.0.0.21 255.255.255.255 0 -1"
            };
            var permitLan = new[]
            {
                "filter permit 10 10.0.0.0 255.0.0.0 0 -1",
                "filter permit 10 172.16.0.0 255.240.0.0 0 -1",
                "filter permit 10 192.168.0.0 255.255.0.0 0 -1",
                "filter permit 10 169.254.0.0 255.255.0.0 0 -1"
            };

            // With only the kill switch on, the LAN permits follow the base filters; killing LAN
            // traffic at 599 must remove just those four.
            await Set("KillSwitchEnabled", true);
            await Filters("KillSwitch", current => current.SequenceEqual(blockAllButLoopbackAndServer.Concat(permitLan)));

            await Set("KillLanTrafficEnabled", true);
            await Filters("KillSwitch", current => current.SequenceEqual(blockAllButLoopbackAndServer));
        }

        [Fact]
        public async Task While_connected_over_OpenVPN_DNS_leak_protection_blocks_DNS_outside_the_tunnel()
        {
            await SignIn();

            await Connect();

            // No tunnel adapter here, so no DNS server is let through.
            await Filters("DnsLeakProtection", current => current.SequenceEqual(new[] { "filter block 1 0.0.0.0 0.0.0.0 0 53", "filter block 1 ::  0 53" }));
            await Disconnect();
            // An empty result also covers a missing file or an engine that is no longer written,
            // since Filters returns no lines then.
            await Filters("DnsLeakProtection", current => current.Length == 0);
        }

        [Fact]
        public async Task The_per_app_list_sent_is_merged_into_the_saved_one_and_given_back()
        {
            await SignIn("--test");
            var mail = NewFile("mail.exe");

            // Traced: first list gives Browser Bypass, Mail Default, Editor Bypass. The second
            // changes Browser to VpnRequired and adds Chat. The expected merge is Browser
            // VpnRequired, Mail Default, Chat Bypass.
            await PerApp(App("Browser", PerAppBehavior.Bypass, "/no/browser.exe"), App("Mail", PerAppBehavior.Default, mail), App("Editor", PerAppBehavior.Bypass, "/no/editor.exe"));
            await PerApp(App("Browser", PerAppBehavior.VpnRequired, "/no/browser.exe"), App("Chat", PerAppBehavior.Bypass, "/no/chat.exe"));
            // The interface sends an empty list when no app matches its choice; it changes nothing.
            Assert.True((await _service.Communicator.Send<PerAppRequestIpcMessage, PerAppResponseIpcMessage>(new PerAppRequestIpcMessage(new ApplicationItemInfo[0]),
                CancellationToken.None, ServiceHost.Timeout, _service.Communicator.GetNewTag())).Updated);
            // No apps means PerAppRequestIpcMessage.Request, which only asks for the saved list.
            var list = await PerApp();

            // Editor is gone: not in the second list, and its program does not exist.
            // ToString on both sides: a value with two names (Default and None) prints as either.
            Assert.Equal(new[] { $"Browser {PerAppBehavior.VpnRequired}", $"Mail {PerAppBehavior.Default}", $"Chat {PerAppBehavior.Bypass}" },
                list.PerApps.Select(app => $"{app.ApplicationName} {Enum.Parse(typeof(PerAppBehavior), app.ConnectionMode)}"));
        }

        [Fact]
        public async Task While_connected_the_apps_set_to_bypass_have_bypass_filters()
        {
            await SignIn("--test");
            var browser = NewFile("browser.exe");
            await PerApp(App("Browser", PerAppBehavior.Bypass, browser), App("Mail", PerAppBehavior.VpnRequired, NewFile("mail.exe")));
            await Set("PerAppManagementEnabled", true);

            await Connect();

            // Single: only Browser is set to bypass, so Mail (VpnRequired) must add no filter; the
            // path check has spaces on both sides so it matches the whole field.
            var filter = Assert.Single(await Filters("PerApp", current => current.Length > 0));
            Assert.StartsWith("filter permit 15 ", filter);
            Assert.Contains($" {browser} ", filter);
            await Disconnect();
            await Filters("PerApp", current => current.Length == 0);
        }

        /// <summary>
        /// Each app is given exactly one program path.
        /// </summary>
        private static ApplicationItemInfo App(string name, PerAppBehavior behavior, string program)
        {
            return new ApplicationItemInfo(name, behavior, new[] { program });
        }

        /// <summary>
        /// An empty file is enough to make the program exist on disk, unlike the "/no/..." paths
        /// used for apps meant to be dropped.
        /// </summary>
        private string NewFile(string name)
        {
            var path = Path.Combine(_service.Folder, name);
            File.WriteAllText(path, "");
            return path;
        }

        /// <summary>
        /// Sends the apps' settings, or asks for the saved list without apps, as the interface does.
        /// </summary>
        private Task<PerAppResponseIpcMessage> PerApp(params ApplicationItemInfo[] apps)
        {
            var ui = _service.Communicator;
            // Each request gets a fresh tag from the communicator; an empty array sends the query
            // rather than an empty update.
            return ui.Send<PerAppRequestIpcMessage, PerAppResponseIpcMessage>(apps.Length > 0 ? new PerAppRequestIpcMessage(apps) : PerAppRequestIpcMessage.Request,
                CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());
        }

        /// <summary>
        /// OpenVPN256 is set first; the Connected wait is registered before the request, so a state
        /// published during the request is not missed.
        /// </summary>
        private async Task Connect()
        {
            await Set("VpnProtocol", Protocol.OpenVPN256);
            var connected = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status == ConnectionStatus.Connected);
            var response = await _service.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.OpenVPN256, new VpnServerInfo("Amsterdam 1")),
                CancellationToken.None, ServiceHost.Timeout);
            Assert.True(response.Succeeded);
            await connected;
        }

        private async Task Disconnect()
        {
            var response = await _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout);
            Assert.True(response.Disconnected);
        }

        /// <summary>
        /// The echo is matched on the setting's name only, and awaited after the send, so Set
        /// returns once the service has republished that setting.
        /// </summary>
        private async Task Set<T>(string setting, T value)
        {
            var echo = _service.WaitFor<SettingPublishIpcMessage<T>>(message => message.Setting == setting);
            await _service.Communicator.Send(new SettingPublishIpcMessage<T>(setting, value), CancellationToken.None, ServiceHost.Timeout);
            await echo;
        }

        /// <summary>
        /// The filters of the feature's engine ("engine VelneLor-&lt;feature&gt;-Manager", then one
        /// line per filter), once <paramref name="until"/> accepts them (fails when they stay
        /// otherwise); none while it is not installed.
        /// </summary>
        private async Task<string[]> Filters(string feature, Func<string[], bool> until)
        {
            // Example: lines "engine VelneLor-PerApp-Manager", "filter permit 15 …", "engine …"
            // give one filter. Lines are skipped up to and including that engine's header, and
            // filter lines are taken until the first other line. Trailing spaces are trimmed, so
            // the expected strings carry none.
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var filters = (File.Exists(StateFile) ? File.ReadAllLines(StateFile) : new string[0]).SkipWhile(line => line != $"engine VelneLor-{feature}-Manager").Skip(1)
                    .TakeWhile(line => line.StartsWith("filter ")).Select(line => line.TrimEnd()).ToArray();
                if (until(filters))
                    return filters;
                // Fails the test once the service's timeout has passed, reporting the filters last
                // read; otherwise the file is reread every 100 ms.
                Assert.True(watch.Elapsed < ServiceHost.Timeout, $"{feature} filters now: {string.Join("; ", filters)}");
                await Task.Delay(100);
            }
        }
    }
}
