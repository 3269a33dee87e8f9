/*
 * Fills a connection details panel with network, server, IP, time-connected and transfer values,
 * each held as a Catel registered property that mostly starts at the dash placeholder. The
 * constructor subscribes to network availability changes and to connection started and ended
 * messages. Each of these posts UpdateBottomGroupPropertiesAsync to the application dispatcher,
 * and a lost network or an ended connection first resets every value. When connected, that update
 * awaits a once-a-second loop that rewrites TimeConnected until the reset event is swapped and
 * disposed. Separately, a static timer queues thread-pool work every 3000 ms that turns byte
 * counts into readable transfer values.
 */
using Catel.Data;
using Catel.Messaging;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Structs;
using Log;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using DrasaVo.Core;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Network;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.Messages.Data;
using DrasaVo.ViewModels.Layers;

namespace DrasaVo.ViewModels
{
    /// <summary>
    /// Shares the adapter snapshot, the speed timer and the lock across all instances through
    /// static fields, while the reset event and the properties belong to each instance.
    /// </summary>
    public class ConnectionDetailsViewModel : ModalOverlayScreenViewModel
    {
        /// <summary>
        /// Static, so speed updates from every instance and every queued work item are serialized
        /// on one lock.
        /// </summary>
        private static object _lockObj = new object();
        /// <summary>
        /// Gates the time-connected loop: set lets it tick, reset parks it, and disposing it after
        /// a set makes the loop's next wait throw so the loop ends.
        /// </summary>
        private ManualResetEventSlim _timeConnectedUpdateMre;
        /// <summary>
        /// Adapter snapshot taken in the constructor and overwritten by each new instance; neither
        /// the refresh nor the speed handler renews it, so adapters that appear later are not seen
        /// until another instance is built.
        /// </summary>
        private static NetworkInterface[] _networkAdapters;
        /// <summary>
        /// One timer shared by all instances; each constructor adds its handler and enables it, and
        /// Dispose removes that handler. The interval reads a constant fixed at compile time, so
        /// its later declaration still yields 3000.
        /// </summary>
        private static System.Timers.Timer _updateSpeedsTimer = new System.Timers.Timer() { Interval = _trafficPeriod };
        private const int _trafficPeriod = 3000; // interval in ms to get business speed values

        // Protocol is -1 for no protocol set in the Protocol enum
        public ConnectionDetailsViewModel()
        {
            // A throw here is logged as urgent and the steps after it are skipped, leaving the
            // instance partly subscribed.
            try
            {
                NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
                ConnectionEndedMessage.Register(this, HandleConnectionEndedMessage);
                ConnectionStartedMessage.Register(this, HandleConnectionStartedMessage);
                _networkAdapters = NetworkInterface.GetAllNetworkInterfaces();
                _timeConnectedUpdateMre = new ManualResetEventSlim();
                // Starts set so the first time-connected loop ticks at once instead of waiting.
                _timeConnectedUpdateMre.Set();
                _updateSpeedsTimer.Elapsed += OnUpdateSpeedsTimerElapsed;
                _updateSpeedsTimer.Enabled = true;

                // If this is the first time we are creating this value we will not get a callback
                if (Dispatcher.CurrentDispatcher.CheckAccess())
                {
                    // BeginInvoke queues the async refresh on the application dispatcher and
                    // returns at once, so the constructor does not wait for the IP request.
                    Application.Current.Dispatcher.BeginInvoke(UpdateBottomGroupPropertiesAsync);
                }
            }
            catch (Exception ex)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Urgent, $"ConnectionDetails::ctor error: {ex.Message}");
            }
        }

        /// <summary>
        /// Placeholder for every string value that has no data; it is the registered default of
        /// most properties and what resets write back.
        /// </summary>
        public static string defaultEmptyValue { get { return "— — —"; } }

        public static readonly PropertyData DownloadRateProperty = RegisterProperty("DownloadRate", typeof(string), defaultEmptyValue);
        public string DownloadRate
        {
            get { return GetValue<string>(DownloadRateProperty); }
            set { SetValue(DownloadRateProperty, value); }
        }

        /// <summary>
        /// Registered without a default, so units start null until the timer or a reset writes
        /// them.
        /// </summary>
        public static readonly PropertyData DownloadRateUnitsProperty = RegisterProperty("DownloadRateUnits", typeof(string));
        public string DownloadRateUnits
        {
            get { return GetValue<string>(DownloadRateUnitsProperty); }
            set { SetValue(DownloadRateUnitsProperty, value); }
        }

        public static readonly PropertyData UploadRateProperty = RegisterProperty("UploadRate", typeof(string), defaultEmptyValue);
        public string UploadRate
        {
            get { return GetValue<string>(UploadRateProperty); }
            set { SetValue(UploadRateProperty, value); }
        }

        public static readonly PropertyData UploadRateUnitsProperty = RegisterProperty("UploadRateUnits", typeof(string));
        public string UploadRateUnits
        {
            get { return GetValue<string>(UploadRateUnitsProperty); }
            set { SetValue(UploadRateUnitsProperty, value); }
        }

        public static readonly PropertyData ConnectionStatusProperty = RegisterProperty("ConnectionStatus", typeof(string), defaultEmptyValue);
        public string ConnectionStatus
        {
            get { return GetValue<string>(ConnectionStatusProperty); }
            set { SetValue(ConnectionStatusProperty, value); }
        }

        public static readonly PropertyData CurrectServerProperty = RegisterProperty("CurrentServer", typeof(string), defaultEmptyValue);
        public string CurrentServer
        {
            get { return GetValue<string>(CurrectServerProperty); }
            set { SetValue(CurrectServerProperty, value); }
        }

        /// <summary>
        /// No default given, so it starts at the enum's default value; resets write
        /// HealthStatus.Good.
        /// </summary>
        public static readonly PropertyData CurrentServerHealthStatusProperty = RegisterProperty("CurrentServerHealthStatus", typeof(HealthStatus));
        public HealthStatus CurrentServerHealthStatus
        {
            get { return GetValue<HealthStatus>(CurrentServerHealthStatusProperty); }
            set { SetValue(CurrentServerHealthStatusProperty, value); }
        }

        public static readonly PropertyData PublicIPProperty = RegisterProperty("PublicIP", typeof(string), defaultEmptyValue);
        public string PublicIP
        {
            get { return GetValue<string>(PublicIPProperty); }
            set { SetValue(PublicIPProperty, value); }
        }

        public static readonly PropertyData ProtocolProperty = RegisterProperty("Protocol", typeof(Protocol), Protocol.NotSet);
        public Protocol Protocol
        {
            get { return GetValue<Protocol>(ProtocolProperty); }
            set { SetValue(ProtocolProperty, value); }
        }

        public static readonly PropertyData TimeConnectedProperty = RegisterProperty("TimeConnected", typeof(string), defaultEmptyValue);
        public string TimeConnected
        {
            get { return GetValue<string>(TimeConnectedProperty); }
            set { SetValue(TimeConnectedProperty, value); }
        }

        public static readonly PropertyData AveragePingProperty = RegisterProperty("AveragePing", typeof(string), defaultEmptyValue);
        public string AveragePing
        {
            get { return GetValue<string>(AveragePingProperty); }
            set { SetValue(AveragePingProperty, value); }
        }

        public static readonly PropertyData VelneLorIpProperty = RegisterProperty("VelneLorIp", typeof(string), defaultEmptyValue);
        public string VelneLorIp
        {
            get { return GetValue<string>(VelneLorIpProperty); }
            set { SetValue(VelneLorIpProperty, value); }
        }

        public static readonly PropertyData NetworkProperty = RegisterProperty("Network", typeof(string), defaultEmptyValue);
        public string Network
        {
            get { return GetValue<string>(NetworkProperty); }
            set { SetValue(NetworkProperty, value); }
        }

        private void AvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                if (Dispatcher.CurrentDispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.BeginInvoke(UpdateBottomGroupPropertiesAsync);
                }
            }
            else
            {
                ResetConnectionDetailValues();
            }
        }

        /// <summary>
        /// The reset comes first, so the refresh that follows starts from placeholders and any
        /// running time-connected loop is already ended through the swapped event.
        /// </summary>
        private void HandleConnectionEndedMessage(ConnectionEndedMessage msg)
        {
            ResetConnectionDetailValues();

            // Update VelneLor IP
            if (Dispatcher.CurrentDispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(UpdateBottomGroupPropertiesAsync);

            }
        }

        /// <summary>
        /// Unlike the ended handler, nothing is reset; the refresh picks up the new connection and
        /// starts its time-connected loop.
        /// </summary>
        private void HandleConnectionStartedMessage(ConnectionStartedMessage msg)
        {
            // Update VelneLor IP
            if (Dispatcher.CurrentDispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(UpdateBottomGroupPropertiesAsync);

            }
        }

        /// <summary>
        /// Refreshes the panel in one pass: network name, status, server health and an IP are set
        /// in either state; protocol, server, ping, the VelneLorIp property and elapsed time only
        /// when connected. When connected it does not return until the time-connected loop ends.
        /// Errors such as a missing CurrentConnection while connected are logged as urgent.
        /// </summary>
        private async Task UpdateBottomGroupPropertiesAsync()
        {
            try
            {
                // ResolveOrDefault means only a missing connection service skips the whole refresh
                // without an error.
                var connectionService = this.ResolveOrDefault<IConnectionService>();
                var serversService = this.Resolve<IServersService>();

                if (connectionService != null)
                {
                    //** We want to update this value regardless of if the value is connected or not
                    // Update our network
                    foreach (NetworkInterface adapter in _networkAdapters)
                    {
                        // Takes the first adapter in the snapshot that is up and not loopback; if
                        // none qualifies, Network keeps its previous value.
                        if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        {
                            Network = adapter.Name;
                            break;
                        }
                    }

                    // Status depends on ConnectionState alone, and the speed handler later reads
                    // this text to decide whether to show rates.
                    var isConnected = connectionService?.ConnectionState == ConnectionState.Connected;
                    ConnectionStatus = isConnected ? Resources.Connected : Resources.Disconnected;

                    // Fetched in both states; the result goes to VelneLorIp when connected and to
                    // PublicIP otherwise.
                    var velneLorIp = await GetIPFromFenlatecAsync();
                    //**

                    CurrentServerHealthStatus = serversService.CurrentServer.Status;

                    if (isConnected)
                    {
                        //connecting to:
                        Protocol = this.Resolve<ISimpleSettingsService>().SelectedProtocol;
                        CurrentServer = serversService.CurrentServer.Location;
                        string averagePingValue = defaultEmptyValue;
                        // If the current server's address has no cached ping, TryGetValue leaves
                        // null in the out value and the ?? below restores the placeholder.
                        serversService.CachedAveragePings.TryGetValue(serversService.CurrentServer.Fqdn, out averagePingValue);
                        AveragePing = averagePingValue ?? defaultEmptyValue;

                        //time connected:
                        var time = connectionService.CurrentConnection.Value.StartTime;
                        // Elapsed span formatted through a DateTime, e.g. 1 h 2 min 3 s gives
                        // "01:02:03". A span of a day or more shows only the hours past whole
                        // days, and a start time in the future gives negative ticks, which the
                        // DateTime constructor rejects into the catch.
                        TimeConnected = (new DateTime(DateTime.Now.Subtract(time).Ticks)).ToString("HH:mm:ss");

                        VelneLorIp = velneLorIp;

                        // Awaited last, so everything above is already set before the loop takes
                        // over TimeConnected.
                        await UpdateTimeConnectedPeriodicallyAsync();
                    }
                    else
                    {
                        PublicIP = velneLorIp;
                    }
                }
            }
            catch (Exception ex)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Urgent, $"ConnectionDetails::UpdateBottomGroupProperties error: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes placeholders to every value and Disconnected to the status, which also makes the
        /// next timer tick blank the transfer fields.
        /// </summary>
        private void ResetConnectionDetailValues()
        {
            DownloadRate = defaultEmptyValue;
            DownloadRateUnits = null;
            UploadRate = defaultEmptyValue;
            UploadRateUnits = null;
            ConnectionStatus = Resources.Disconnected;
            Network = defaultEmptyValue;
            Protocol = Protocol.NotSet;
            CurrentServer = defaultEmptyValue;
            AveragePing = defaultEmptyValue;
            TimeConnected = defaultEmptyValue;
            VelneLorIp = defaultEmptyValue;
            PublicIP = defaultEmptyValue;
            CurrentServerHealthStatus = HealthStatus.Good;
            // Swaps in a fresh set event and disposes the old one after setting it, so a running
            // time-connected loop throws on the old one and ends through its catch.
            var previousMre = _timeConnectedUpdateMre;
            _timeConnectedUpdateMre = new ManualResetEventSlim(true);
            using (previousMre)
            {
                previousMre?.Set();
            }
        }

        /// <summary>
        /// Requests the address with an HTTP GET, parses the body as dynamic JSON and returns its
        /// ip member; any exception is logged at extra-logging level and the placeholder is
        /// returned instead.
        /// </summary>
        private async Task<string> GetIPFromFenlatecAsync()
        {
            try
            {
                // Connected to VelneLor fetch VelneLor IP
                var request = (HttpWebRequest)WebRequest.Create("https://api.vpn-provider.example/vpn/connections/self");
                request.UserAgent = "curl";
                request.Method = "GET";
                dynamic vypIP;
                using (var webResponse = await request.GetResponseAsync())
                using (var reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    // ReadToEnd is synchronous, so only obtaining the response is awaited.
                    vypIP = JsonConvert.DeserializeObject(reader.ReadToEnd());
                }

                return vypIP["ip"];
            }
            catch (Exception ex)
            {
                this.Resolve<ILogger>().Log(AlertLevels.ExtraLogging, $"ConnectionDetails view couldn't retrieve VelneLor IP, error: {ex.Message}");
            }

            return defaultEmptyValue;
        }

        /// <summary>
        /// Runs until an exception ends it; the event is captured once, so replacing and disposing
        /// it in a reset or in Dispose stops the loop. With no current connection it resets its own
        /// event and waits until that event is set again.
        /// </summary>
        private async Task UpdateTimeConnectedPeriodicallyAsync()
        {
            try
            {
                var mre = _timeConnectedUpdateMre;
                while (true)
                {
                    // ConfigureAwait(false) means later ticks run, and write TimeConnected, off
                    // the UI thread.
                    await mre.WaitHandle.WaitOneAsync(Timeout.InfiniteTimeSpan, CancellationToken.None).ConfigureAwait(false);
                    var connectionService = this.Resolve<IConnectionService>();
                    if (connectionService.CurrentConnection is not { } connectionInfo)
                    {
                        mre.Reset();
                        continue;
                    }

                    // Recomputed each tick from the start time rather than counted up, so delays
                    // in the one-second wait do not accumulate.
                    var time = DateTime.Now - connectionInfo.StartTime;

                    // Clamped because the DateTime constructor rejects negative ticks, e.g. when
                    // the start time is slightly ahead of the local clock.
                    if (time < TimeSpan.Zero)
                    {
                        time = TimeSpan.Zero;
                    }

                    TimeConnected = (new DateTime(time.Ticks)).ToString("HH:mm:ss");
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Prevent the application from crashing when the connection disconnects by manually swallowing the exception
            }
        }

        /// <summary>
        /// This shows your transfer speed and is limited to your used connection speed, in other words if you are using WIFI, only display that.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUpdateSpeedsTimerElapsed(object sender, EventArgs e)
        {
            // Baselines stay zero unless settings hold both byte counts recorded before
            // connecting; in that case the shown values are totals since that point.
            long totalBytesReceivedBeforeConnect = 0, totalBytesSentBeforeConnect = 0;
            var simpleSettingsService = this.Resolve<ISimpleSettingsService>();

            // With the kill switch enabled the tick does nothing and leaves the transfer fields as
            // they were.
            if (simpleSettingsService.KillSwitchIsEnabled)
            {
                return;
            }

            var currentConnectionStatus = ConnectionStatus;
            // Compares the displayed status text, so speeds follow whatever the last refresh or
            // reset wrote; before the first refresh the status is the placeholder and the tick
            // goes on.
            if (currentConnectionStatus == Resources.Disconnected)
            {
                DownloadRate = defaultEmptyValue;
                DownloadRateUnits = string.Empty;
                UploadRate = defaultEmptyValue;
                UploadRateUnits = string.Empty;
                return;

            }

            var uiSettings = this.Resolve<IUiSettings>();

            // Both strings must be present, and each is parsed as a whole number of bytes.
            if (uiSettings != null
                && !string.IsNullOrEmpty(uiSettings.TotalBytesReceivedBeforeConnect)
                && !string.IsNullOrEmpty(uiSettings.TotalBytesSentBeforeConnect))
            {
                totalBytesReceivedBeforeConnect = Int64.Parse(uiSettings.TotalBytesReceivedBeforeConnect);
                totalBytesSentBeforeConnect = Int64.Parse(uiSettings.TotalBytesSentBeforeConnect);

            }
            // Measuring and writing run on the thread pool, so every tick queues a new work item
            // whether or not the last one has finished.
            ThreadPool.QueueUserWorkItem((callback) =>
            {
                if (_networkAdapters == null || _networkAdapters.Length == 0)
                {
                    return;
                }

                // Get speed for all capable network adapters (VELNELOR itself but also any LAN)
                // https://code.msdn.microsoft.com/How-to-programmatically-find-93c26124/sourcecode?fileId=86429&pathId=855829242
                foreach (NetworkInterface adapter in _networkAdapters)
                {
                    // Only the first adapter that is up and not loopback triggers a measurement,
                    // and the loop breaks after it even on error; the adapter itself is not passed
                    // to ReceivedSentBytes.
                    if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        try
                        {
                            var receivedSentBytes = new NetworkReceivedSentBytes();
                            Tuple<long, long> totalReceivedSentBytes = null;
                            totalReceivedSentBytes = receivedSentBytes.ReceivedSentBytes();

                            // Item1 is taken as received and Item2 as sent, each less its
                            // baseline; a count below its baseline gives a negative value.
                            long totalReceivedBytes = totalReceivedSentBytes.Item1 - totalBytesReceivedBeforeConnect;
                            long totalSentBytes = totalReceivedSentBytes.Item2 - totalBytesSentBeforeConnect;

                            // Held while both pairs are written so that two work items do not
                            // interleave their values.
                            lock (_lockObj)
                            {
                                Tuple<string, string> result = GetReadableSpeedRateValues(totalReceivedBytes);
                                // "0" only comes from a total of exactly zero; then the
                                // placeholder is shown when no network is available, otherwise 0
                                // with its unit B.
                                if (result.Item1.Equals("0"))
                                {
                                    if (!NetworkInterface.GetIsNetworkAvailable())
                                    {
                                        DownloadRate = defaultEmptyValue;
                                        DownloadRateUnits = string.Empty;
                                    }
                                    else
                                    {
                                        // Negative totals, e.g. -2048 formatted as "-2" KB, are
                                        // shown as "0" but keep their unit.
                                        DownloadRate = (Convert.ToDouble(result.Item1) < 0) ? "0" : result.Item1;
                                        DownloadRateUnits = result.Item2;
                                    }

                                }
                                else
                                {
                                    DownloadRate = (Convert.ToDouble(result.Item1) < 0) ? "0" : result.Item1;
                                    DownloadRateUnits = result.Item2;
                                }

                                // The sent total follows the same rules as the received pair
                                // above.
                                Tuple<string, string> sentBytes = GetReadableSpeedRateValues(totalSentBytes);
                                if (sentBytes.Item1.Equals("0"))
                                {
                                    if (!NetworkInterface.GetIsNetworkAvailable())
                                    {
                                        UploadRate = defaultEmptyValue;
                                        UploadRateUnits = string.Empty;
                                    }
                                    else
                                    {
                                        UploadRate = (Convert.ToDouble(sentBytes.Item1) < 0) ? "0" : sentBytes.Item1;
                                        UploadRateUnits = sentBytes.Item2;
                                    }
                                }
                                else
                                {

                                    UploadRate = (Convert.ToDouble(sentBytes.Item1) < 0) ? "0" : sentBytes.Item1;
                                    UploadRateUnits = sentBytes.Item2;
                                }
                            }
                            // Holds the pool thread for one timer period after writing, so the
                            // item ends around when the next tick queues its successor.
                            Thread.Sleep(_trafficPeriod);
                        }
                        catch (Exception ex)
                        {
                            this.Resolve<ILogger>().Log(AlertLevels.Urgent, string.Format("Error wile updating data transfer: {0}", ex));
                        }

                        break;
                    }
                }
            });


        }

        /// <summary>
        /// Picks the largest binary unit whose threshold the absolute value reaches, divides by the
        /// matching power of 1024 and formats to at most two decimals; below 1024 the count is
        /// returned whole as B. Example: 1536 gives ("1.5", "KB"), and 3,145,728 shifts right by 10
        /// to 3072 and then divides to ("3", "MB"). Negative inputs keep their sign, e.g. -2048
        /// gives ("-2", "KB").
        /// </summary>
        public static Tuple<string, string> GetReadableSpeedRateValues(long transferSpeed)
        {
            long absTransferSpeed = transferSpeed < 0 ? -transferSpeed : transferSpeed;

            string sizeType;
            double sizeValue;

            // Thresholds are 2^60, 2^50, 2^40, 2^30, 2^20 and 2^10; each branch shifts by ten bits
            // fewer than its threshold, so the division by 1024 below completes the scaling.
            if (absTransferSpeed >= 0x1000_0000_0000_0000)
            {
                sizeType = "EB";
                sizeValue = transferSpeed >> 50;
            }
            else if (absTransferSpeed >= 0x4_0000_0000_0000)
            {
                sizeType = "PB";
                sizeValue = transferSpeed >> 40;
            }
            else if (absTransferSpeed >= 0x100_0000_0000)
            {
                sizeType = "TB";
                sizeValue = transferSpeed >> 30;
            }
            else if (absTransferSpeed >= 0x4000_0000)
            {
                sizeType = "GB";
                sizeValue = transferSpeed >> 20;
            }
            else if (absTransferSpeed >= 0x10_0000)
            {
                sizeType = "MB";
                sizeValue = transferSpeed >> 10;
            }
            else if (absTransferSpeed >= 0x400)
            {
                sizeType = "KB";
                sizeValue = transferSpeed;
            }
            else
            {
                sizeType = "B";
                return new Tuple<string, string>(transferSpeed.ToString("0"), sizeType);
            }

            sizeValue = sizeValue / 1024;

            return new Tuple<string, string>(sizeValue.ToString("0.##"), sizeType);
        }

        /// <summary>
        /// Detaches this instance's network and timer handlers, then sets and disposes the reset
        /// event so a running time-connected loop ends on its next wait.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);

            if (isDisposing)
            {
                NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
                _updateSpeedsTimer.Elapsed -= OnUpdateSpeedsTimerElapsed;

                using (_timeConnectedUpdateMre)
                {
                    _timeConnectedUpdateMre?.Set();
                }
            }
        }
    }
}
