/*
 * Sums the bytes received on the non-loopback interfaces, then starts a NetworkStateMonitor with a
 * 30-second interval and forces one snapshot. It waits up to 20 seconds for MeasurementCollected.
 * It then expects four snapshots in the event, and an All aggregate of received bytes no smaller
 * than the earlier sum.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Catel.IoC;
using Log;
using WelleRo.Networking;
using WelleRo.Utilities;
using Xunit;

namespace Tests.WelleRo
{
    public class NetworkStateMonitorTests
    {
        [Fact]
        public async Task The_monitor_takes_a_snapshot_of_this_machines_interfaces()
        {
            var availability = new Availability();
            // IfTypeNotRegistered keeps any logger that was already registered.
            ServiceLocator.Default.RegisterInstanceIfTypeNotRegistered<ILogger>(ConsoleLogger.Instance);
            ServiceLocator.Default.RegisterInstance<IAvailability>(availability);
            var receivedBefore = availability.ExcludeLoopbackInterfaces(availability.GetAllNetworkInterfacesOrNull())
                .Sum(i => i.GetIPv4Statistics().BytesReceived);

            using (var monitor = new NetworkStateMonitor(TimeSpan.FromSeconds(30), "test"))
            {
                var measured = new TaskCompletionSource<NetworkSnapshotEventArgs>();
                monitor.MeasurementCollected += (sender, snapshot) => measured.TrySetResult(snapshot);
                monitor.Start();
                monitor.TriggerSnapshot();

                Assert.Same(measured.Task, await Task.WhenAny(measured.Task, Task.Delay(TimeSpan.FromSeconds(20))));
                Assert.Equal(4, (await measured.Task).Snapshots.Count);
                Assert.True(monitor.InterfaceInformationAggregates[AggregationMethod.All].TotalBytesRecieved >= receivedBefore);
            }
        }
    }
}
