/*
 * Polls the machine's non-loopback network interfaces on a background task and keeps a record per
 * interface name of byte counters, operational status and IP addresses. From these it derives
 * per-snapshot byte deltas, peak rates and topology changes. Each snapshot first updates the
 * per-interface records, then rolls them into four aggregate records exposed through
 * InterfaceInformationAggregates. The constructor takes a baseline snapshot that raises no events;
 * Start runs a loop that snapshots every PollingInterval or sooner when TriggerSnapshot is called,
 * and Stop cancels it. The lock guards only the start/stop bookkeeping, not the snapshot state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.NetworkInformation;
using System.Net;
using Catel.Reflection;
using Catel.IoC;
using Catel.Collections;
using Log;

namespace WelleRo.Networking {
    public class NetworkStateMonitor : INetworkStateMonitor, IDisposable {
        /// <summary>
        /// Resolved from the service locator on every access rather than cached, so each log call
        /// does a lookup.
        /// </summary>
        private ILogger Logger {
            get {
                return this.GetServiceLocator().ResolveType<ILogger>();
            }
        }

        /// <summary>
        /// Non-null from Start until Stop; together with the token source it is what IsRunning and
        /// the Start guard test.
        /// </summary>
        private Task _monitorNetworkTask;
        private readonly object throughputMonitoringLock = new object();
        private CancellationTokenSource _cancelMonitoringTokenSource;
        private CancellationToken _cancelMonitoringToken;

        public TimeSpan PollingInterval { get; }
        /// <summary>
        /// Reflects only whether Start has been called without a matching Stop. It stays true while
        /// either field is set, even if the task has already ended.
        /// </summary>
        public bool IsRunning {
            get {
                lock (throughputMonitoringLock) {
                    return this._cancelMonitoringTokenSource != null || this._monitorNetworkTask != null;
                }
            } 
        }
        private string _uniqueIdentifier = null;
        /// <summary>
        /// Lazily falls back to the instance hash code when no identifier was passed to the
        /// constructor. Used only to tag log messages.
        /// </summary>
        public string Identifier {
            get {
                if (this._uniqueIdentifier == null) {
                    this._uniqueIdentifier = this.GetHashCode().ToString();
                }
                return this._uniqueIdentifier;
            }
        }

        public event EventHandler<List<TopologyChangeDetails>> TopologyChangeDetected;
        public event EventHandler<NetworkSnapshotEventArgs> MeasurementCollected;
        /// <summary>
        /// Holds exactly the four keys added in the constructor; TakeSnapshot indexes them
        /// directly, so removing a key would make it throw.
        /// </summary>
        public Dictionary<AggregationMethod, NetworkMonitoringInterfaceInformation> InterfaceInformationAggregates { get; } = new Dictionary<AggregationMethod, NetworkMonitoringInterfaceInformation>();

        /// <summary>
        /// Entries are never removed. An interface that disappears keeps its record, with state
        /// nulled, so its totals and change history survive a reconnect under the same name.
        /// </summary>
        private Dictionary<String, NetworkMonitoringInterfaceInformation> networkState = new Dictionary<String, NetworkMonitoringInterfaceInformation>();
        /// <summary>
        /// Starts at MinValue, so the constructor's baseline snapshot sees a duration spanning from
        /// year one. This makes its per-second figures effectively zero.
        /// </summary>
        private DateTime lastSnapshotTime = DateTime.MinValue;

        /// <summary>
        /// Auto-reset: several TriggerSnapshot calls made before the loop waits collapse into a
        /// single early wake-up.
        /// </summary>
        private AutoResetEvent _snapshotTriggerEvent = new AutoResetEvent(false);

        /// <summary>
        /// Any exception from the baseline snapshot here propagates to the caller, unlike snapshots
        /// taken inside the monitoring loop.
        /// </summary>
        public NetworkStateMonitor(TimeSpan PollingInterval, string identifier = null) {
            this.PollingInterval = PollingInterval;

            this._uniqueIdentifier = identifier;

            //don't want specific instances because we will dynamically create them later, so just create a generic one
            this.InterfaceInformationAggregates.Add(AggregationMethod.Tunnel, new NetworkMonitoringInterfaceInformation());
            this.InterfaceInformationAggregates.Add(AggregationMethod.Physical, new NetworkMonitoringInterfaceInformation());
            this.InterfaceInformationAggregates.Add(AggregationMethod.All, new NetworkMonitoringInterfaceInformation());
            this.InterfaceInformationAggregates.Add(AggregationMethod.PhysicallyBoundedTunnel, new NetworkMonitoringInterfaceInformation());

            //Get an initial snapshot to set baselines
            this.TakeSnapshot(true);
        }

        /// <summary>
        /// Does nothing if already started; after Stop both fields are null again, so the monitor
        /// can be restarted.
        /// </summary>
        public void Start() {
            lock (throughputMonitoringLock) {
                if (this._cancelMonitoringTokenSource != null || this._monitorNetworkTask != null) {
                    return;
                }

                // Set up a cancellation token source for the task that we're about to make
                this._cancelMonitoringTokenSource = new CancellationTokenSource();
                this._cancelMonitoringToken = _cancelMonitoringTokenSource.Token;

                // Create and start the throughput monitoring task
                CancellationToken taskToken = this._cancelMonitoringToken;
                // The task is created cold and started explicitly, so it runs on the default
                // thread-pool scheduler.
                _monitorNetworkTask = new Task(() => {
                    // The token is copied to a local before the task is created, so it belongs to
                    // the source created just above.
                    this.monitorThroughput(taskToken);
                });

                _monitorNetworkTask.Start();
            }
        }

        /// <summary>
        /// Does not wait for the loop to end. The running task only notices cancellation after its
        /// current wait ends, which takes up to PollingInterval unless TriggerSnapshot wakes it.
        /// </summary>
        public void Stop() {
            //Only do anything to kill things if things are running, but if they are, get to work immediately
            lock (throughputMonitoringLock) {
                if (this._cancelMonitoringTokenSource != null) {
                    // Cancel must come before Dispose; the task holds its own copy of the token
                    // and sees the cancelled state on its next check.
                    this._cancelMonitoringTokenSource.Cancel();
                    this._cancelMonitoringTokenSource.Dispose();
                    this._cancelMonitoringTokenSource = null;
                }

                if (this._monitorNetworkTask != null) {
                    // Task.Dispose is only called for a task in a final state. A task still
                    // running is simply dropped and left to finish on its own.
                    if (this._monitorNetworkTask.Status == TaskStatus.RanToCompletion ||
                           this._monitorNetworkTask.Status == TaskStatus.Faulted ||
                           this._monitorNetworkTask.Status == TaskStatus.Canceled) {
                        this._monitorNetworkTask.Dispose();
                    }
                    this._monitorNetworkTask = null;
                }
            }
        }

        /// <summary>
        /// Wakes the monitoring loop early. With no loop running, the signal stays set and shortens
        /// the first wait after the next Start.
        /// </summary>
        public void TriggerSnapshot() {
            _snapshotTriggerEvent.Set();
        }

        //IMPORTANT! Don't forget to Null upon stop. Old tasks can hold on to memory. Event handlers can hold onto old objects. Keep those clean references!
        //Nulling event handlers here does not require unsubscribing ourselves
        public void Dispose() {
            // Clearing the events before stopping means a snapshot still in flight on the old task
            // raises nothing to former subscribers.
            this.MeasurementCollected = null;
            this.TopologyChangeDetected = null;
            this.Stop();
        }

        /// <summary>
        /// Runs on the background task until the token is cancelled. Each pass waits, then takes
        /// one snapshot.
        /// </summary>
        private void monitorThroughput(CancellationToken cancelToken) {
            Logger.Log(AlertLevels.Info, "NetworkStateMonitor " + this.Identifier + ": Starting to monitor network");
            // Local to this run, so a restarted loop again waits a full interval before its first
            // snapshot.
            DateTime self_LastSnapshotTime = DateTime.MinValue;

            while (!cancelToken.IsCancellationRequested) {
                try {
                    // Later passes wait only what is left of the interval measured from the start
                    // of the previous snapshot. For example, with a 5 s interval and a snapshot
                    // taking 1 s, the wait is 4 s; if the snapshot took 6 s, there is no wait at
                    // all.
                    if (self_LastSnapshotTime != DateTime.MinValue) {
                        TimeSpan remainingWaitTime = this.PollingInterval - (DateTime.Now - self_LastSnapshotTime);
                        if (remainingWaitTime > TimeSpan.Zero) {
                            _snapshotTriggerEvent.WaitOne(remainingWaitTime);   
                        }
                    } else {
                        // The first pass waits the full interval, because the constructor already
                        // produced a baseline.
                        _snapshotTriggerEvent.WaitOne(this.PollingInterval);
                    }

                    // Stamped before the snapshot, so the snapshot's own run time counts toward
                    // the next interval.
                    self_LastSnapshotTime = DateTime.Now;

                    // Rechecked after the wait so that a Stop arriving during the wait skips the
                    // final snapshot.
                    if (!cancelToken.IsCancellationRequested) {
                        this.TakeSnapshot();
                    }
                } catch (Exception ex) {
                    // Exceptions from a snapshot, including those thrown by event subscribers, are
                    // logged here and the loop keeps going.
                    Logger.Log(AlertLevels.Error, string.Format("NetworkStateMonitor {0}: Exception while starting to monitor network: {1}", this.Identifier, ex));
                }
            }

            Logger.Log(AlertLevels.Info, "NetworkStateMonitor " + this.Identifier + ": Network monitoring task cancelled");
        }

        /// <summary>
        /// When initializingRun is true, all state is updated but no events are raised. This sets
        /// baselines so the first real snapshot reports deltas from them.
        /// </summary>
        private void TakeSnapshot(bool initializingRun = false) {
            //able potentially to return more than one topology change
            List<TopologyChangeDetails> changes = new List<TopologyChangeDetails>();

            // Loopback interfaces are filtered out here, so they never enter networkState or any
            // aggregate.
            IAvailability availabilityService = ServiceLocator.Default.ResolveType<IAvailability>();
            var currentNetworkInterfaces = availabilityService
                .ExcludeLoopbackInterfaces(availabilityService.GetAllNetworkInterfacesOrNull())?.ToList();

            //examine list of interfaces and compare to our current list we're
            //monitoring. Produce a list of status objects that can be returned with changes
            //on them

            DateTime snapshotTime = DateTime.Now;

            // When the interface list cannot be read, the snapshot is skipped before
            // lastSnapshotTime moves. The next snapshot's duration therefore covers both
            // intervals.
            if (currentNetworkInterfaces == null) {
                Logger.Log(AlertLevels.Warning, $"NetworkStateMonitor {Identifier}: Could not get the list of NetworkInterfaces. Skipping snapshot at {snapshotTime}.");
                return;
            }

            // One duration is shared by every interface and every aggregate in this snapshot; all
            // per-second rates divide by it.
            TimeSpan snapshotDuration = snapshotTime - this.lastSnapshotTime;
            this.lastSnapshotTime = snapshotTime;

            // Interfaces are matched purely by name, so a renamed adapter appears as one
            // disconnect plus one new interface.
            List<String> currentInterfaceNames = currentNetworkInterfaces.Select(i => i.Name).ToList();

            //check for disconnected interfaces
            foreach (var infoStatus in networkState.Where(i => !currentInterfaceNames.Contains(i.Key)).Select(i => i.Value)) {

                // A disconnect is recorded only once: after this pass StateAtLastSnapshot is null,
                // so a later snapshot that still lacks the interface adds nothing.
                if (infoStatus.StateAtLastSnapshot != null) {
                    TopologyChangeDetails thisChange = new TopologyChangeDetails { Time = snapshotTime, IPAddressesChanged = true, PreviousStatus = infoStatus.StateAtLastSnapshot, NewStatus = null };
                    infoStatus.TopologyChanges.Add(thisChange);
                    changes.Add(thisChange);
                }

                // Totals are kept but deltas are zeroed, so aggregates stop counting this
                // interface's traffic while it is absent.
                infoStatus.StateAtLastSnapshot = null;
                infoStatus.BytesSentDeltaAtLastSnapshot = 0;
                infoStatus.BytesRecievedDeltaAtLastSnapshot = 0;
            }

            // Records are created on first sight. Deltas are computed only for interfaces that
            // were Up at the previous snapshot, then status and IP changes are compared.
            foreach(NetworkInterface iface in currentNetworkInterfaces) {
                IPv4InterfaceStatistics iStats = iface.GetIPv4Statistics();
                TopologyChangeDetails thisChange = new TopologyChangeDetails { Time = snapshotTime, InterfaceName = iface.Name };

                // The type is fixed when the record is created and never re-evaluated, even if the
                // adapter's description changes later.
                if (!networkState.ContainsKey(iface.Name)) {
                    var newNetwork = new NetworkMonitoringInterfaceInformation();
                    // Tests run in order and the first match wins. A PPP interface with the fixed
                    // name becomes RAS, the app's own tap device becomes OpenVPN, other PPP or
                    // tunnel interfaces or tap-windows Ethernet adapters become ThirdPartyTunnel,
                    // names or descriptions containing "virtual" become Virtual, and anything else
                    // is Physical.
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Ppp && iface.Name == "VelneLor") {
                        newNetwork.Type = InterfaceType.RAS;
                    } else if (availabilityService.NetworkInterfaceIsOurTapDevice(iface)) {
                        newNetwork.Type = InterfaceType.OpenVPN;
                    } else if (iface.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                               iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                               (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && iface.Description.ToLower().Contains("tap-windows adapter"))) {
                        newNetwork.Type = InterfaceType.ThirdPartyTunnel;
                    } else if (iface.Description.ToLower().Contains("virtual") || iface.Name.ToLower().Contains("virtual")) {
                        newNetwork.Type = InterfaceType.Virtual;
                    } else {
                        newNetwork.Type = InterfaceType.Physical;
                    }
                    networkState[iface.Name] = newNetwork;
                }
                NetworkMonitoringInterfaceInformation interfaceInfoStatus = networkState[iface.Name];

                // Set before the rate fields are read below, so the record's per-second values are
                // based on this snapshot's duration.
                interfaceInfoStatus.LastSnapshotDuration = snapshotDuration;
                long bytesSentTotal = iStats.BytesSent;
                // A delta is taken only if the interface was Up last time; a new, returning or
                // previously down interface gets delta 0 and just stores a fresh baseline total.
                if (interfaceInfoStatus.StateAtLastSnapshot == OperationalStatus.Up) {
                    //REALLY simple sentinel check. If the total reduces, wrap around
                    //Uses MaxValue to compensate for changing network adapters
                    var lastTotalBytesSent = interfaceInfoStatus.TotalBytesSent;
                    long deltaBytesSent = bytesSentTotal - lastTotalBytesSent;
                    // A falling counter is treated as a wrap. For example, a previous total of
                    // 1000 and a current total of 400 give −600, which becomes long.MaxValue −
                    // 600.
                    if (deltaBytesSent < 0) {
                        deltaBytesSent += long.MaxValue;
                    }
                    interfaceInfoStatus.BytesSentDeltaAtLastSnapshot = deltaBytesSent;
                    if (deltaBytesSent > 0) {
                        interfaceInfoStatus.LastTimeTotalBytesSentChanged = snapshotTime;
                    }
                    // The peak is updated from the per-second value the record reports after this
                    // snapshot's delta and duration were stored.
                    if (interfaceInfoStatus.BytesSentPerSecondAtLastSnapshot > interfaceInfoStatus.MaxBytesSentPerSecond) {
                        interfaceInfoStatus.MaxBytesSentPerSecond = interfaceInfoStatus.BytesSentPerSecondAtLastSnapshot;
                    }
                } else {
                    interfaceInfoStatus.BytesSentDeltaAtLastSnapshot = 0;
                }
                // Stored whatever the state, so the next Up snapshot measures from this value.
                interfaceInfoStatus.TotalBytesSent = bytesSentTotal;

                long bytesRecievedTotal = iStats.BytesReceived;
                // Mirrors the sent-bytes logic above for received bytes.
                if (interfaceInfoStatus.StateAtLastSnapshot == OperationalStatus.Up) {
                    //REALLY simple sentinel check. If the total reduces, wrap around
                    //Uses MaxValue to compensate for changing network adapters
                    var lastTotalBytesRecieved = interfaceInfoStatus.TotalBytesRecieved;
                    long deltaBytesRecieved = bytesRecievedTotal - lastTotalBytesRecieved;
                    if (deltaBytesRecieved < 0) {
                        deltaBytesRecieved += long.MaxValue;
                    }
                    interfaceInfoStatus.BytesRecievedDeltaAtLastSnapshot = deltaBytesRecieved;
                    if (deltaBytesRecieved > 0) {
                        interfaceInfoStatus.LastTimeTotalBytesRecievedChanged = snapshotTime;
                    }
                    if (interfaceInfoStatus.BytesRecievedPerSecondAtLastSnapshot > interfaceInfoStatus.MaxBytesRecievedPerSecond) {
                        interfaceInfoStatus.MaxBytesRecievedPerSecond = interfaceInfoStatus.BytesRecievedPerSecondAtLastSnapshot;
                    }
                } else {
                    interfaceInfoStatus.BytesRecievedDeltaAtLastSnapshot = 0;
                }
                interfaceInfoStatus.TotalBytesRecieved = bytesRecievedTotal;

                //check for status changes
                var ipAddrsThisTime = iface.GetIPProperties().UnicastAddresses.Select(uia => uia.Address).ToList();
                // A record with no previous address list is compared against an empty list, so a
                // new interface with addresses counts as an IP change.
                var ipAddrsLastTime = interfaceInfoStatus.LastSeenSetOfIpAddresses?.ToList() ?? new List<IPAddress>();
                interfaceInfoStatus.LastSeenSetOfIpAddresses = ipAddrsThisTime;
                // The comparison ignores order, so reordering the same addresses does not count as
                // a change.
                if (!this.ListsAreEqual(ipAddrsThisTime, ipAddrsLastTime)) {
                    thisChange.IPAddressesChanged = true;
                }

                var lastStateForThisInterface = interfaceInfoStatus.StateAtLastSnapshot;
                var currentStateForThisInterface = iface.OperationalStatus;
                interfaceInfoStatus.StateAtLastSnapshot = currentStateForThisInterface;
                thisChange.NewStatus = currentStateForThisInterface;
                thisChange.PreviousStatus = lastStateForThisInterface;
                // A newly seen interface always qualifies, because its previous status is null.
                // Changes are recorded even on the initializing run; only the events are
                // suppressed there.
                if (thisChange.IPAddressesChanged || !(thisChange.NewStatus == thisChange.PreviousStatus)) {
                    //this is a change that we whoudl record
                    changes.Add(thisChange);
                    interfaceInfoStatus.TopologyChanges.Add(thisChange);
                }
            }

            // ThirdPartyTunnel and Virtual interfaces count toward neither the Tunnel nor the
            // Physical aggregate; they appear only in All.
            updateAggregateInformation(AggregationMethod.Tunnel, networkState.Values.Where(i => i.Type == InterfaceType.OpenVPN || i.Type == InterfaceType.RAS).ToList(), snapshotTime, snapshotDuration);
            updateAggregateInformation(AggregationMethod.Physical, networkState.Values.Where(i => i.Type == InterfaceType.Physical).ToList(), snapshotTime, snapshotDuration);
            updateAggregateInformation(AggregationMethod.All, networkState.Values.ToList(), snapshotTime, snapshotDuration);
            // This aggregate is derived from the Tunnel and Physical aggregates, so it must be
            // computed after both are updated above.
            NetworkMonitoringInterfaceInformation thisAggregator = this.InterfaceInformationAggregates[AggregationMethod.PhysicallyBoundedTunnel];
            thisAggregator.LastSnapshotDuration = snapshotDuration;
            // Takes the smaller delta of the two. For example, 5000 bytes through tunnels and 3000
            // bytes through physical adapters give 3000.
            thisAggregator.BytesSentDeltaAtLastSnapshot = Math.Min(this.InterfaceInformationAggregates[AggregationMethod.Tunnel].BytesSentDeltaAtLastSnapshot, this.InterfaceInformationAggregates[AggregationMethod.Physical].BytesSentDeltaAtLastSnapshot);
            thisAggregator.BytesRecievedDeltaAtLastSnapshot = Math.Min(this.InterfaceInformationAggregates[AggregationMethod.Tunnel].BytesRecievedDeltaAtLastSnapshot, this.InterfaceInformationAggregates[AggregationMethod.Physical].BytesRecievedDeltaAtLastSnapshot);
            // Peaks use this snapshot's duration. On the baseline run, that duration is enormous,
            // so the quotient truncates to 0.
            long thisMaxBytesSentPerSecond = (long)(thisAggregator.BytesSentDeltaAtLastSnapshot / snapshotDuration.TotalSeconds);
            long thisMaxBytesRecievedPerSecond = (long)(thisAggregator.BytesRecievedDeltaAtLastSnapshot / snapshotDuration.TotalSeconds);
            thisAggregator.MaxBytesSentPerSecond = Math.Max(thisMaxBytesSentPerSecond, thisAggregator.MaxBytesSentPerSecond);
            thisAggregator.MaxBytesRecievedPerSecond = Math.Max(thisMaxBytesRecievedPerSecond, thisAggregator.MaxBytesRecievedPerSecond);
            // The change timestamp moves only when this snapshot saw traffic; otherwise the
            // previous time is kept.
            thisAggregator.LastTimeTotalBytesSentChanged = thisAggregator.BytesSentDeltaAtLastSnapshot == 0 ? thisAggregator.LastTimeTotalBytesSentChanged : snapshotTime;
            thisAggregator.LastTimeTotalBytesRecievedChanged = thisAggregator.BytesRecievedDeltaAtLastSnapshot == 0 ? thisAggregator.LastTimeTotalBytesRecievedChanged : snapshotTime;

            //if this is the initializing snapshot, don't update the outside world about this result
            if (!initializingRun) {
                // MeasurementCollected is raised before TopologyChangeDetected, on whichever
                // thread ran the snapshot, normally the monitoring task.
                MeasurementCollected?.Invoke(this, new NetworkSnapshotEventArgs(snapshotTime, new Dictionary<AggregationMethod, BandwidthSnapshot>() {
                    {
                        AggregationMethod.Tunnel, new BandwidthSnapshot {
                            DownstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.Tunnel].BytesRecievedPerSecondAtLastSnapshot,
                            UpstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.Tunnel].BytesSentPerSecondAtLastSnapshot
                        }
                    },
                    {
                        AggregationMethod.Physical, new BandwidthSnapshot {
                            DownstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.Physical].BytesRecievedPerSecondAtLastSnapshot,
                            UpstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.Physical].BytesSentPerSecondAtLastSnapshot
                        }
                    },
                    {
                        AggregationMethod.All, new BandwidthSnapshot {
                            DownstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.All].BytesRecievedPerSecondAtLastSnapshot,
                            UpstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.All].BytesSentPerSecondAtLastSnapshot
                        }
                    },
                    {
                        AggregationMethod.PhysicallyBoundedTunnel, new BandwidthSnapshot {
                            DownstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.PhysicallyBoundedTunnel].BytesRecievedPerSecondAtLastSnapshot,
                            UpstreamBytesPerSecond = this.InterfaceInformationAggregates[AggregationMethod.PhysicallyBoundedTunnel].BytesSentPerSecondAtLastSnapshot
                        }
                    }
                }));

                if (changes.Count > 0 && !initializingRun) {
                    TopologyChangeDetected?.Invoke(this, changes);
                }
            }
        }



        /// <summary>
        /// Rebuilds one aggregate from the given per-interface records. Totals sum all records,
        /// while deltas, addresses and the change timestamp come only from records currently Up.
        /// </summary>
        private void updateAggregateInformation(AggregationMethod aggregateType, List<NetworkMonitoringInterfaceInformation> sourceInformation, DateTime timeOfSnapshot, TimeSpan durationOfSnapshot) {
            NetworkMonitoringInterfaceInformation thisAggregator = this.InterfaceInformationAggregates[aggregateType];

            thisAggregator.LastSnapshotDuration = durationOfSnapshot;

            // Bytes sent

            long totalBytesSent = sourceInformation.Sum(i => i.TotalBytesSent);

            //since we want to keep track of bytes sent, we need to compensate for the adapter list changing:
            Func<long> currentBytesSentOfAllCurrentAdapters = () => sourceInformation.Where(i => i.StateAtLastSnapshot == OperationalStatus.Up).Sum(i => i.BytesSentDeltaAtLastSnapshot);
            // Only Up interfaces contribute. A disconnected interface has already had its delta
            // zeroed, but its total stays in the sum above.
            long deltaBytesSentOfAllAdapters = currentBytesSentOfAllCurrentAdapters();
            // Per-interface deltas are already non-negative; this only comes into play if their
            // sum overflows.
            if (deltaBytesSentOfAllAdapters < 0) {
                deltaBytesSentOfAllAdapters = long.MaxValue + deltaBytesSentOfAllAdapters;
            }
            if (deltaBytesSentOfAllAdapters > 0) {
                thisAggregator.LastTimeTotalBytesSentChanged = timeOfSnapshot;
            }

            // For example, a summed delta of 10,000 bytes over a 2.5 s snapshot gives a candidate
            // peak of 4000 bytes per second.
            long thisMaxBytesSentPerSecond = (long)(deltaBytesSentOfAllAdapters / (durationOfSnapshot.TotalSeconds));
            thisAggregator.MaxBytesSentPerSecond = Math.Max(thisMaxBytesSentPerSecond, thisAggregator.MaxBytesSentPerSecond);
            thisAggregator.TotalBytesSent = totalBytesSent;
            thisAggregator.BytesSentDeltaAtLastSnapshot = deltaBytesSentOfAllAdapters;

            // Bytes recieved

            long totalBytesReceived = sourceInformation.Sum(i => i.TotalBytesRecieved);
            //since we want to keep track of bytes recieved, we need to compensate for the adapter list changing:
            Func<long> currentBytesRecievedOfAllCurrentAdapters = () => sourceInformation.Where(i => i.StateAtLastSnapshot == OperationalStatus.Up).Sum(i => i.BytesRecievedDeltaAtLastSnapshot);
            long deltaBytesReceivedOfAllAdapters = currentBytesRecievedOfAllCurrentAdapters();
            if (deltaBytesReceivedOfAllAdapters < 0) {
                deltaBytesReceivedOfAllAdapters = long.MaxValue + deltaBytesReceivedOfAllAdapters;
            }
            if (deltaBytesReceivedOfAllAdapters > 0) {
                thisAggregator.LastTimeTotalBytesRecievedChanged = timeOfSnapshot;
            }
            long thisMaxBytesRecievedPerSecond = (long)(deltaBytesReceivedOfAllAdapters / (durationOfSnapshot.TotalSeconds));
            thisAggregator.MaxBytesRecievedPerSecond = Math.Max(thisMaxBytesRecievedPerSecond, thisAggregator.MaxBytesRecievedPerSecond);
            thisAggregator.TotalBytesRecieved = totalBytesReceived;
            thisAggregator.BytesRecievedDeltaAtLastSnapshot = deltaBytesReceivedOfAllAdapters;

            // IP addresses

            var currAddrs = new List<IPAddress>();
            // Addresses are concatenated without removing duplicates, so an address shared by two
            // Up interfaces appears twice.
            sourceInformation.Where(i => i.StateAtLastSnapshot == OperationalStatus.Up).ForEach(i => currAddrs.AddRange(i.LastSeenSetOfIpAddresses));
            thisAggregator.LastSeenSetOfIpAddresses = currAddrs;

            // Topology changes

            if (sourceInformation?.Count > 0) {
                // Replaced with a fresh concatenation of every source's full change history. With
                // no sources, the previous list is left untouched.
                thisAggregator.TopologyChanges =
                    sourceInformation.Aggregate(new List<TopologyChangeDetails>(),
                       (list, info) => { list.AddRange(info.TopologyChanges); return list; });
            }
        }

        /// <summary>
        /// Treats the lists as sets: null and empty are equal to each other, counts must match, and
        /// each element must appear in the other list.
        /// </summary>
        private bool ListsAreEqual<T>(List<T> a, List<T> b) {
            if (a == b) return true;
            if (((a == null || a.Count == 0) && (b != null && b.Count != 0)) ||
                ((b == null || b.Count == 0) && (a != null && a.Count != 0))) return false;
            if ((a == null || a.Count == 0) && (b == null || b.Count == 0)) return true;

            // By here both lists are non-null and non-empty, so this compares plain counts.
            if (a?.Count != b?.Count) return false;

            // Membership uses Contains, so [a, a, b] and [a, b, b] compare as equal.
            return !a.Exists(i => !b.Contains(i)) && !b.Exists(i => !a.Contains(i));
        }
    }
}
