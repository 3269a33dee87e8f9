// Stand-in for netsh.exe, the Windows network shell, for the Wi-Fi commands the service runs:
// "wlan show profiles" lists the saved Wi-Fi profiles and "wlan show interfaces" the Wi-Fi
// interface with the network it is connected to, in netsh's layout. Both come from the state file
// named by WIFI_STANDIN_STATE (else wifi-standin-state.txt in the temp folder), one per line:
// "profile <ssid>" for a saved profile, "connected <ssid>" for the network joined now.
using System;
using System.IO;
using System.Linq;

namespace WifiStandIn
{
    public static class Netsh
    {
        public static int Main(string[] args)
        {
            var path = Environment.GetEnvironmentVariable("WIFI_STANDIN_STATE")
                ?? Path.Combine(Path.GetTempPath(), "wifi-standin-state.txt");
            var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            string[] Values(string key) => lines.Where(line => line.StartsWith(key + " ")).Select(line => line.Substring(key.Length + 1)).ToArray();

            var command = string.Join(" ", args);
            if (command == "wlan show profiles")
            {
                Console.WriteLine("\r\nProfiles on interface Wi-Fi:\r\n\r\nUser profiles\r\n-------------");
                foreach (var ssid in Values("profile"))
                    Console.WriteLine($"    All User Profile     : {ssid}");
                return 0;
            }
            if (command == "wlan show interfaces")
            {
                var connected = Values("connected").FirstOrDefault();
                Console.WriteLine("\r\nThere is 1 interface on the system:\r\n\r\n    Name                   : Wi-Fi");
                Console.WriteLine($"    State                  : {(connected == null ? "disconnected" : "connected")}");
                if (connected != null)
                    Console.WriteLine($"    SSID                   : {connected}\r\n    Profile                : {connected}");
                return 0;
            }

            Console.WriteLine($"The following command was not found: {command}.");
            return 1;
        }
    }
}
