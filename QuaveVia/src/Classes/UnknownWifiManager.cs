using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CybeDex;
using Log;
using WelleRo.Networking.Wifi;
using WelleRo.Utilities;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Polls the Wi-Fi network the machine is connected to (netsh wlan show interfaces) and raises
    /// UnknownSsidConnected when it joins one that is not among the known (trusted) networks. The
    /// known networks are the saved service property ConnectOnUnknownWifiIgnoreSsids.
    /// </summary>
    public class UnknownWifiManager : IUnknownWifiManager
    {
        private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(2);
        private readonly object _lock = new object();
        private Timer _timer;
        private string _lastSsid;

        public event EventHandler<UnknownSsidConnectedEventArgs> UnknownSsidConnected;

        public bool PollingEnabled { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// A copy: a change is kept only when the list is set.
        /// </summary>
        public IList<string> KnownSsids
        {
            get => ((IEnumerable<string>)Properties.GetProperty(ServiceProperties.CONNECT_ON_UNKNOWN_WIFI_IGNORE_SSIDS) ?? new string[0]).ToList();
            set => Properties.SetProperty(ServiceProperties.CONNECT_ON_UNKNOWN_WIFI_IGNORE_SSIDS, value?.Distinct().ToList() ?? new List<string>());
        }

        public bool ConnectedToUnknownSsid
        {
            get
            {
                var ssid = FetchConnectedSsid();
                return ssid != null && !KnownSsids.Contains(ssid);
            }
        }

        private IServicePropertiesManager Properties => this.Resolve<IServicePropertiesManager>();

        /// <summary>
        /// Starts polling; each poll while PollingEnabled compares the connected network with the
        /// one before.
        /// </summary>
        public void InitWifi()
        {
            lock (_lock)
            {
                _timer = _timer ?? new Timer(_ => Poll(), null, PollingInterval, PollingInterval);
            }
        }

        private void Poll()
        {
            if (!PollingEnabled || !Monitor.TryEnter(_lock))
                return;
            try
            {
                var ssid = FetchConnectedSsid();
                var joined = ssid != null && ssid != _lastSsid;
                _lastSsid = ssid;
                if (joined && IsEnabled && !KnownSsids.Contains(ssid))
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, $"Joined the unknown Wi-Fi network {ssid}");
                    UnknownSsidConnected?.Invoke(this, new UnknownSsidConnectedEventArgs(ssid));
                }
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Could not read the connected Wi-Fi network: {e.Message}");
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// The SSID of the network the Wi-Fi interface is connected to, or null.
        /// </summary>
        private static string FetchConnectedSsid()
        {
            var startInfo = new ProcessStartInfo("netsh", "wlan show interfaces");
            startInfo.HideConsoleWindow();
            using (var process = Process.Start(startInfo))
            {
                // The connected network is the line "    SSID                   : <ssid>".
                return process.StandardOutput.ReadToEnd()
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => line.Contains(":") && line.Substring(0, line.IndexOf(':')).Trim() == "SSID")
                    .Select(line => line.Substring(line.IndexOf(':') + 1).Trim())
                    .FirstOrDefault(ssid => ssid.Length > 0);
            }
        }
    }
}
