using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IPC.Messages;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The started service's protections, through the pipe as the interface sets them, seen in the
    /// WFP stand-in's state file (WFP_STANDIN_STATE).
    /// </summary>
    public class ProtectionTests : IDisposable
    {
        private readonly ServiceHost _service = new ServiceHost();

        public ProtectionTests()
        {
            _service.Environment["WFP_STANDIN_STATE"] = StateFile;
            _service.Environment["IP_HELPER"] = "Iphlpapi";
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        private string StateFile => Path.Combine(_service.Folder, "wfp-state.txt");

        [Fact]
        public async Task The_kill_switch_blocks_all_but_the_servers_loopback_and_LAN_and_the_LAN_too_when_LAN_traffic_is_killed()
        {
            await _service.Start("--test");

            await Set("KillSwitchEnabled", true);
            var filters = await Filters("KillSwitch", current => current.Length > 0);

            Assert.Equal(new[]
            {
                "filter block 1 0.0.0.0 0.0.0.0 0 -1",
                "filter block 1 ::  0 -1",
                "filter permit 10 127.0.0.1 255.0.0.0 0 -1",
                "filter permit 10 127.0.0.1 255.255.255.255 0 -1",
                "filter permit 10 10.0.0.0 255.0.0.0 0 -1",
                "filter permit 10 172.16.0.0 255.240.0.0 0 -1",
                "filter permit 10 192.168.0.0 255.255.0.0 0 -1",
                "filter permit 10 169.254.0.0 255.255.0.0 0 -1"
            }, filters);

            await Set("KillLanTrafficEnabled", true);

            await Filters("KillSwitch", current => current.SequenceEqual(filters.Take(4)));
        }

        private async Task Set<T>(string setting, T value)
        {
            var echo = _service.WaitFor<SettingPublishIpcMessage<T>>(message => message.Setting == setting);
            await _service.Communicator.Send(new SettingPublishIpcMessage<T>(setting, value), CancellationToken.None, ServiceHost.Timeout);
            await echo;
        }

        /// <summary>
        /// The filters of the feature's engine ("engine VelneLor-&lt;feature&gt;-Manager", then one
        /// line per filter), once <paramref name="until"/> accepts them; none while it is not installed.
        /// </summary>
        private async Task<string[]> Filters(string feature, Func<string[], bool> until)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var filters = (File.Exists(StateFile) ? File.ReadAllLines(StateFile) : new string[0]).SkipWhile(line => line != $"engine VelneLor-{feature}-Manager").Skip(1)
                    .TakeWhile(line => line.StartsWith("filter ")).Select(line => line.TrimEnd()).ToArray();
                if (until(filters))
                    return filters;
                Assert.True(watch.Elapsed < ServiceHost.Timeout, $"{feature} filters now: {string.Join("; ", filters)}");
                await Task.Delay(100);
            }
        }
    }
}
