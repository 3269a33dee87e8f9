/*
 * Picks a VPN server for a connection by pinging each hub's address for the chosen protocol,
 * taking the hub whose reply is recorded and then the lowest-ranked server sharing that hub's
 * Basename and supporting the protocol. GetFastestServer builds a fresh Calculator for every
 * request. That Calculator's _getPingTimes seeds every hub address with -1, fires asynchronous
 * pings and blocks on a reset event. OnServerHubPingCompleted, running on ping callbacks, records
 * results under a shared lock and releases the wait. Every failure path logs and returns null
 * rather than throwing.
 */
using Catel.IoC;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace QuaveVia
{
    public class FastestServerCalculator : IFastestServerCalculator
    {
        public IVpnServer GetFastestServer(List<IVpnServer> ServerHubs, List<IVpnServer> Servers, int ConnectionId, Protocol protocol)
        {
            // A new Calculator per call is required: its reset event is disposed and nulled after
            // one ping round, so a reused instance would fail on the next wait.
            Calculator calculator = new Calculator(ConnectionId);
            return calculator.CalculateFastestServer(ServerHubs, Servers, protocol);
        }

        private class Calculator
        {
            public Calculator(int connectionId)
            {
                this.connectionId = connectionId;
            }

            public IVpnServer CalculateFastestServer(List<IVpnServer> Hubs, List<IVpnServer> Servers, Protocol protocol)
            {
                if (Servers == null || !Servers.Any())
                {
                    Logger.Log(AlertLevels.Error, $"Fastest Server: Connection {connectionId} No servers were provided to CalculateFastestServer");
                    return null;
                }
                if (Hubs == null || !Hubs.Any())
                {
                    Logger.Log(AlertLevels.Error, $"Fastest Server: Connection {connectionId} No hubs were provided to CalculateFastestServer");
                    return null;
                }
                // Pinging happens before the try, so an exception thrown while sending pings
                // propagates to the caller instead of being logged as a null result.
                Dictionary<string, long> Pings = _getPingTimes(Hubs, protocol);
                try
                {
                    Dictionary<string, long> ServerIpPings = Pings;

                    if (ServerIpPings == null || !ServerIpPings.Any())
                    {
                        Logger.Log(AlertLevels.Warning, "Collection of hub ping times is missing; cannot calculate fastest server.");
                        return null;
                    }

                    var list = ServerIpPings.ToList();
                    // Entries still at -1 (no reply, failed reply, or ignored late reply) are
                    // dropped; with every hub at -1 the sequence is empty and FirstOrDefault
                    // yields a default pair whose Key is null.
                    var fastestServerHub = list.Where(h => h.Value != -1).OrderBy(h => h.Value).FirstOrDefault();


                    // Catches the empty case from above, e.g. three hubs that all time out leave
                    // {A:-1, B:-1, C:-1}, producing a null key and a null result.
                    if (string.IsNullOrWhiteSpace(fastestServerHub.Key) || fastestServerHub.Value == -1)
                    {
                        Logger.Log(AlertLevels.Information, $"Fastest Server: Connection {connectionId} Fastest Server Hub has a value of -1");
                        return null;
                    }
 
                    // The hub is found again by comparing its protocol IP with the winning key; if
                    // none matches, control falls through to the warning below.
                    IVpnServer hub = Hubs?.Find(s => s.GetIpFor(protocol) == fastestServerHub.Key);
 
                    if (hub != null)
                    {
                        Logger.Log(AlertLevels.Information, $"Fastest Server: Connection {connectionId} Fastest hub is {hub.Location}");
                        var matchingPOPs = Servers.FindAll(s => s.Basename == hub.Basename && s.Supports(protocol)).ToList();
 
                        if (matchingPOPs == null || !matchingPOPs.Any())
                        {
                           Logger.Log(AlertLevels.Error, $"Fastest Server: Connection {connectionId} Fastest hub has no servers. Fastest Hub is {hub.Basename}");
                            return null;
                        }
 
                        // Lowest Rank wins; OrderBy is stable, so equal ranks keep their order in
                        // Servers. Example: ranks 3 and 1 for the hub's Basename pick the rank-1
                        // server.
                        var fastestPop = matchingPOPs.OrderBy(r => r.Rank).First();
 
                        Logger.Log(AlertLevels.Information, $"Fastest Server: Connection {connectionId} Fastest pop is {fastestPop}");
 
                        return fastestPop;
                    }
 
                    Logger.Log(AlertLevels.Warning, $"Fastest Server: Connection {connectionId} Fastest server was not found");
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"Fastest Server: Connection {connectionId} An error occurred while calculating fastest pop: {e}");
                }
 
                return null;
            }

            /// <summary>
            /// Resolved from the Catel service locator on every access rather than cached.
            /// </summary>
            private Log.ILogger Logger => this.GetServiceLocator().ResolveType<ILogger>();

            private Dictionary<string, long> _getPingTimes(List<IVpnServer> ServerHubs, Protocol protocol)
            {
                lock (pingTimesLockObject)
                {
                    // Reset under the lock because ping callbacks from this Calculator write to
                    // the same dictionary.
                    pingTimes = new Dictionary<string, long>();
                }

                // Must be set before any ping is sent, since callbacks read it through
                // MorePingsNeeded to decide whether to record and release the wait.
                numServers = ServerHubs.Count;

                foreach (IVpnServer Hub in ServerHubs)
                {
                    Logger.Log(AlertLevels.Information, $"Fastest Server: Connection {connectionId} Pinging server hub {Hub}");

                    string serverHubIp = Hub.GetIpFor(protocol);

                    lock (pingTimesLockObject)
                    {
                        if (!pingTimes.ContainsKey(serverHubIp))
                        {
                            // Seeding with -1 makes a hub that never replies count as unreachable;
                            // duplicate hub IPs share one entry.
                            pingTimes.Add(serverHubIp, -1);
                        }
                    }

                    Ping p = new Ping();
                    p.PingCompleted += OnServerHubPingCompleted;
                    // Each ping uses a 74-byte zero buffer, TTL 255 and the don't-fragment flag,
                    // with a 3000 ms timeout; the callback disposes the Ping.
                    p.SendAsync(serverHubIp, PingTimeoutMiliseconds, new byte[74], new PingOptions(255, true));
                }
                
                // Waits at most 6000 ms (twice the ping timeout) but returns as soon as the
                // callback sets the event after the first successful reply.
                pingCompletedResetEvent.WaitOne((PingTimeoutMiliseconds * 2));

                Dictionary<string, long> result;

                lock (pingTimesLockObject)
                {
                    // Disposed and nulled inside the lock so a callback holding the lock either
                    // sees a live event or null, never a disposed one; later callbacks therefore
                    // skip Set.
                    pingCompletedResetEvent.Dispose();
                    pingCompletedResetEvent = null;

                    // A copy is returned so later callbacks cannot change what the caller reads.
                    result = pingTimes
                        .ToDictionary(p => p.Key, p => p.Value);
                }

                Logger.Log(AlertLevels.Error, "");

                return result;
            }

            private void OnServerHubPingCompleted(object sender, PingCompletedEventArgs pingCompletedEventArgs)
            {
                try
                {
                    lock (pingTimesLockObject)
                    {
                        ((Ping)sender).PingCompleted -= OnServerHubPingCompleted;
                        ((Ping)sender).Dispose();

                        // The Ping is released first, whatever the reply, so every callback frees
                        // its sender even when the result is discarded.
                        if(pingCompletedEventArgs != null && pingCompletedEventArgs.Reply != null)
                        {
                            if (MorePingsNeeded)
                            {
                                if (pingCompletedEventArgs.Reply.Status == IPStatus.Success)
                                {
                                    serverHubPingsReturned++;
                                    // Only successes advance the counter; with MaxPingsNeeded at
                                    // 1, the first successful reply is the only real time stored.
                                    pingTimes[pingCompletedEventArgs.Reply.Address.ToString()] = pingCompletedEventArgs.Reply.RoundtripTime;
                                }
                                else
                                {
                                    pingTimes[pingCompletedEventArgs.Reply.Address.ToString()] = -1;
                                }

                                Logger.Log(AlertLevels.Information, $"Fastest Server: Connection {connectionId} Recorded {pingCompletedEventArgs.Reply.Address} with {pingCompletedEventArgs.Reply.Status} in {pingCompletedEventArgs.Reply.RoundtripTime} ms");
                            }
                            else
                            {
                                // Replies arriving after the first successful one leave their
                                // hub's entry at -1, so only one hub can ever carry a real time.
                                Logger.Log(AlertLevels.Information, $"Fastest Server: Connection {connectionId} Recieved but not used: {pingCompletedEventArgs.Reply.Address} with {pingCompletedEventArgs.Reply.Status} in {pingCompletedEventArgs.Reply.RoundtripTime} ms");
                            }
                        }

                        // Setting the event here, after the counter reaches its limit, is what
                        // ends the wait in _getPingTimes early.
                        if (!MorePingsNeeded && pingCompletedResetEvent != null)
                        {
                            pingCompletedResetEvent.Set();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(AlertLevels.Error, $"Fastest Server: Connection {connectionId} An error occurred while aggregating returned pings. Ignoring remaining pings: {e}.");

                    // On any error the waiter is released at once instead of waiting out the full
                    // timeout.
                    if (pingCompletedResetEvent != null)
                    {
                        pingCompletedResetEvent.Set();
                    }
                }
            }

            /// <summary>
            /// True until the first successful reply is counted, because MaxPingsNeeded is 1; with
            /// no hubs, Math.Min gives 0 and no ping is needed.
            /// </summary>
            private bool MorePingsNeeded => serverHubPingsReturned < Math.Min(MaxPingsNeeded, numServers);

            private readonly object pingTimesLockObject = new object();
            private readonly int connectionId;
            /// <summary>
            /// Starts unsignaled and is consumed by a single ping round.
            /// </summary>
            private ManualResetEvent pingCompletedResetEvent = new ManualResetEvent(false);
            private Dictionary<string, long> pingTimes;

            private int serverHubPingsReturned;
            private int numServers;

            private const int MaxPingsNeeded = 1;
            /// <summary>
            /// Also drives the overall wait, which is twice this value.
            /// </summary>
            private const int PingTimeoutMiliseconds = 3000;
        }
    }
}
