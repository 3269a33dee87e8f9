using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelleRo.Utilities;

namespace WelleRo.Networking.Wifi
{
    /// <summary>
    /// The Wi-Fi profiles saved on this machine, read with netsh.
    /// </summary>
    public static class Profiles
    {
        /// <summary>
        /// The SSIDs of the saved profiles, each once; throws when netsh cannot be run.
        /// </summary>
        public static IEnumerable<string> FetchKnownNetworkSsids()
        {
            var startInfo = new ProcessStartInfo("netsh", "wlan show profiles");
            startInfo.HideConsoleWindow();
            using (var process = Process.Start(startInfo))
            {
                // Each profile is a line "    All User Profile     : <ssid>".
                return process.StandardOutput.ReadToEnd()
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => line.Contains("Profile") && line.Contains(":"))
                    .Select(line => line.Substring(line.IndexOf(':') + 1).Trim())
                    .Where(ssid => ssid.Length > 0)
                    .Distinct()
                    .ToList();
            }
        }
    }
}
