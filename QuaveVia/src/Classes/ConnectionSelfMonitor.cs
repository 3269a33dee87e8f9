using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Log;
using Newtonsoft.Json.Linq;
using WelleRo.Threading;
using WelleRo.Utilities;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Asks the connection/self API every five minutes while running, and whenever updated, what
    /// the backend sees of this machine: whether it comes through the VPN, its public address and
    /// country ({"connected":…,"ip":…,"country_code":…}).
    /// </summary>
    public class ConnectionSelfMonitor : IConnectionSelfMonitor
    {
        private readonly object _lock = new object();
        private readonly PeriodicMonitor _monitor;

        public ConnectionSelfMonitor()
        {
            _monitor = new PeriodicMonitor(nameof(ConnectionSelfMonitor), Update, new PollingInterval());
        }

        public bool IsRunning => _monitor.IsRunning;
        public bool IsVerifiedConnected { get; private set; }
        public IPAddress PublicIP { get; private set; } = IPAddress.Any;
        public string CountryCode { get; private set; }

        public event Action<IPAddress> PublicIpAddressUpdated;
        public event Action<string> CountryCodeUpdated;

        public void Start()
        {
            _monitor.Start();
        }

        public void Stop()
        {
            _monitor.Stop();
        }

        /// <summary>
        /// Asks again soon, on the monitor's thread.
        /// </summary>
        public void Trigger()
        {
            _monitor.Trigger();
        }

        /// <summary>
        /// Asks now and waits for the answer; a failed request changes nothing.
        /// </summary>
        public void Update()
        {
            JObject response;
            try
            {
                response = JObject.Parse(this.Resolve<IServiceApiCaller>().CallConnectionSelfApi().GetAwaiter().GetResult());
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Debug, $"Connection/self API gave no answer: {e.Message}");
                return;
            }

            IPAddress newAddress = null;
            string newCountryCode = null;
            lock (_lock)
            {
                IsVerifiedConnected = response["connected"]?.Value<bool>() ?? false;
                if (IPAddress.TryParse(response["ip"]?.Value<string>(), out var address) && !address.Equals(PublicIP))
                    PublicIP = newAddress = address;
                var countryCode = response["country_code"]?.Value<string>();
                if (countryCode != null && countryCode != CountryCode)
                    CountryCode = newCountryCode = countryCode;
            }

            if (newAddress != null)
                PublicIpAddressUpdated?.Invoke(newAddress);
            if (newCountryCode != null)
                CountryCodeUpdated?.Invoke(newCountryCode);
        }

        public void Dispose()
        {
            _monitor.Stop();
            _monitor.Dispose();
        }

        /// <summary>
        /// Five minutes between questions; a stop ends the wait without an error.
        /// </summary>
        private class PollingInterval : IBackoffTimer
        {
            public Task WaitOneAsync(CancellationToken token)
            {
                return Task.Delay(TimeSpan.FromMinutes(5), token).ContinueWith(_ => { });
            }
        }
    }
}
