using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.Utilities;

namespace WelleRo.Networking {
    /// <summary>
    /// Sets and clears an adapter's static DNS servers with netsh.
    /// </summary>
    public static class Dns {
        /// <summary>
        /// The first address becomes the primary server, the others follow in order; null
        /// addresses are skipped. A null interface is left alone.
        /// </summary>
        public static async Task SetStaticDnsServersForInterface(NetworkInterface networkInterface, IEnumerable<IPAddress> dnsServers, CancellationToken cancellationToken) {
            if (networkInterface == null) {
                return;
            }

            var addresses = dnsServers.Where(address => address != null).ToList();
            for (var index = 0; index < addresses.Count; index++) {
                await RunNetsh(index == 0
                    ? $"interface ip set dns name=\"{networkInterface.Name}\" static {addresses[index]} primary validate=no"
                    : $"interface ip add dns name=\"{networkInterface.Name}\" {addresses[index]} index={index + 1} validate=no",
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gives the adapter's DNS servers back to DHCP. A null interface is left alone.
        /// </summary>
        public static Task ClearStaticDnsServersForInterface(NetworkInterface networkInterface, CancellationToken cancellationToken) {
            return networkInterface == null
                ? Task.CompletedTask
                : RunNetsh($"interface ip set dns name=\"{networkInterface.Name}\" dhcp", cancellationToken);
        }

        /// <summary>
        /// Throws when netsh cannot be started or reports a failure.
        /// </summary>
        private static async Task RunNetsh(string arguments, CancellationToken cancellationToken) {
            var startInfo = new ProcessStartInfo("netsh", arguments);
            startInfo.HideConsoleWindow();
            using (var process = Process.Start(startInfo)) {
                await process.WaitForExitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (!process.HasExited || process.ExitCode != 0) {
                    throw new InvalidOperationException($"netsh {arguments} failed: {(process.HasExited ? "exit code " + process.ExitCode : "no exit")}");
                }
            }
        }
    }
}
