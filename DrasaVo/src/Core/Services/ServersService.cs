/*
 * Keeps the app's copy of the VPN server list and the selected server in step with a background
 * service reached over IPC, and rebroadcasts changes as in-process messages. The constructor
 * registers handlers for account changes, IPC connection and three IPC message types. Those
 * handlers assign Servers and CurrentServer, whose setters send ServerListUpdatedMessage or
 * SelectedServerChangedMessage only when the stored value changes. Initialize returns a task that
 * completes once a server list and a selected server have each been handled at least once.
 * Successful ping results are cached by server FQDN in CachedAveragePings.
 */
using Catel.IoC;
using Catel.Messaging;
using JaltaVan.Channels;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;
using IPC.Messages.Servers;
using IPC.Messages.Settings;
using Log;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrasaVo.Messages;

namespace DrasaVo.Core.Services
{
    public class ServersService : IServersService, IInitializable
    {
        #region IServersService Implementation

        /// <summary>
        /// The parameterless TryPingCurrentServers and TryRefreshServers run through these
        /// SingletonTask wrappers, each built around the matching Inner* method with a fixed
        /// one-minute timeout and no cancellation.
        /// </summary>
        private readonly WelleRo.Threading.SingletonTask<bool> _pingCurrentServersTask;
        private readonly WelleRo.Threading.SingletonTask<bool> _refreshServersTask;
        /// <summary>
        /// Built in the constructor from the two completion sources below and returned by
        /// Initialize, so a caller waits until a selected server and a server list have both
        /// arrived; neither source is ever faulted or cancelled, so this task only completes
        /// successfully.
        /// </summary>
        private readonly Task _initializationTask;
        private readonly TaskCompletionSource<object> _selectedServerInitTcs;
        private readonly TaskCompletionSource<object> _serverListInitTcs;
        private CybeDex.Structs.VpnServerInfo _currentServer;
        private IReadOnlyList<VpnServerInfo> _servers;

        /// <summary>
        /// Sentinel used whenever the service publishes no selected server: every field is default
        /// except the third constructor argument, "fastest-server".
        /// </summary>
        public static readonly VpnServerInfo FastestServer = new VpnServerInfo(
            default(string),
            default(string),
            "fastest-server",
            default(string),
            default(string),
            default(IEnumerable<Protocol>),
            default(string),
            default(HealthStatus)
        );

        public VpnServerInfo CurrentServer
        {
            get => _currentServer;
            private set
            {
                // Equals, not Matches, guards the broadcast, so republishing an equal server sends
                // no SelectedServerChangedMessage.
                if (value.Equals(_currentServer))
                {
                    return;
                }

                _currentServer = value;
                SelectedServerChangedMessage.SendWith(value);
            }
        }

        public IReadOnlyList<VpnServerInfo> Servers
        {
            get => _servers;
            private set
            {
                // This is a reference comparison: a new list with the same contents still counts
                // as a change and is broadcast, and setting null is broadcast too.
                if (value == _servers)
                {
                    return;
                }

                _servers = value;
                ServerListUpdatedMessage.SendWith(value);
            }
        }
        /// <summary>
        /// Written by HandleServerPingedMessage, where each successful ping replaces the entry with
        /// the latest round-trip time as a string, keyed by FQDN; the setter is public, so a caller
        /// can swap in a different dictionary.
        /// </summary>
        public ConcurrentDictionary<string, string> CachedAveragePings { get; set; }

        public ServersService()
        {
            _pingCurrentServersTask = new WelleRo.Threading.SingletonTask<bool>(InnerTryPingCurrentServers);
            _refreshServersTask = new WelleRo.Threading.SingletonTask<bool>(InnerTryRefreshServers);
            _selectedServerInitTcs = new TaskCompletionSource<object>();
            _serverListInitTcs = new TaskCompletionSource<object>();
            _initializationTask = Task.WhenAll(new[] { _selectedServerInitTcs.Task, _serverListInitTcs.Task });
            _servers = new List<VpnServerInfo>();
            CachedAveragePings = new ConcurrentDictionary<string, string>();

            // Goes through the setter, so SelectedServerChangedMessage is sent with the sentinel
            // during construction unless the default field already equals it.
            CurrentServer = FastestServer;

            // This is a 'centralized' handler for the AccountInfoChangedMessage that gets sent by the AccountService
            // when it gets it's message and has successfully updated the AccountInfo
            // Sending the list of account servers _and_ trying to refresh the full server list are both an attempt
            // to show the servers the account actually has access to while the official server list request is still in progress
            AccountInfoChangedMessage.Register(this, HandleAccountInfoChangedMessage);

            // Reset the server list when we connect to IPC as it'll likely have changed since the last we connected
            IpcConnectedMessage.Register(this, msg =>
            {
                // Neither call is awaited; RefreshSelectedServer reads no response, so
                // CurrentServer is not changed here, while GetServerListFromService applies the
                // list it gets back.
                RefreshSelectedServer();
                GetServerListFromService(TimeSpan.FromSeconds(15), CancellationToken.None);
            });

            // Resolve is used rather than ResolveOrDefault, so an ICommunicator has to be
            // registered in the locator before this service is constructed.
            var communicator = ObjectExtensions.Resolve<ICommunicator>(this);
            communicator.Register<SelectedServerPublishIpcMessage>(HandlePublishSelectedServerMessage);
            communicator.Register<PublishServerListIpcMessage>(HandlePublishServerListMessage);
            communicator.Register<ServerPingedIpcMessage>(HandleServerPingedMessage);
        }

        public Task Initialize()
        {
            return _initializationTask;
        }

        public Task<bool> TryPingCurrentServers()
        {
            return _pingCurrentServersTask.Execute();
        }

        /// <summary>
        /// The response body is ignored: true only means a reply arrived within the timeout. A
        /// timeout or any other exception is logged and turned into false instead of propagating.
        /// </summary>
        private async Task<bool> TryPingServers(IEnumerable<VpnServerInfo> servers, TimeSpan timeout, CancellationToken token)
        {
            try
            {
                var communicator = ObjectExtensions.Resolve<ICommunicator>(this);
                await communicator.Send<PingServersRequestIpcMessage, PingServersResponseIpcMessage>(
                    new PingServersRequestIpcMessage(servers),
                    token,
                    timeout,
                    communicator.GetNewTag()
                ).ConfigureAwait(false);

                return true;
            }
            catch (TimeoutException)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, "Pinging servers timed out");
            }
            catch (Exception ex)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, $"Error while requesting ping of server list from service: {ex}");
            }

            return false;
        }

        public Task<bool> TryRefreshServers()
        {
            return _refreshServersTask.Execute();
        }

        /// <summary>
        /// forceUpdate is passed to the service in the request. On success the returned list goes
        /// through HandlePublishServerListMessage, which replaces Servers and completes the
        /// server-list half of initialization; on failure or error Servers is left untouched and
        /// false is returned.
        /// </summary>
        public async Task<bool> TryRefreshServers(TimeSpan timeout, CancellationToken token, bool forceUpdate = false)
        {
            try
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Debug, "Send UpdateServerListIpcMessage");

                var communicator = ObjectExtensions.Resolve<ICommunicator>(this);
                var response = await communicator.Send<UpdateServerListIpcMessage, UpdateServerListIpcMessage>(
                    new UpdateServerListIpcMessage(forceUpdate),
                    token,
                    timeout,
                    communicator.GetNewTag()
                ).ConfigureAwait(false);

                if (response.UpdateSucceeded)
                {
                    HandlePublishServerListMessage(new PublishServerListIpcMessage(response.UpdatedServers));
                }

                return response.UpdateSucceeded;
            }
            catch (TimeoutException)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, "Refreshing server list timed out");
            }
            catch (Exception ex)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, $"Error while requesting updated server list from service: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Asks for the service's current list without forcing an update and applies whatever comes
        /// back. If it times out or throws, the error is logged and the server-list half of
        /// initialization is not completed by this call.
        /// </summary>
        private async Task GetServerListFromService(TimeSpan timeout, CancellationToken token)
        {
            try
            {
                var communicator = ObjectExtensions.Resolve<ICommunicator>(this);
                var response = await communicator.Send<PublishServerListIpcMessage, PublishServerListIpcMessage>(
                    PublishServerListIpcMessage.Request,
                    token,
                    timeout,
                    communicator.GetNewTag()
                ).ConfigureAwait(false);

                HandlePublishServerListMessage(response);
            }
            catch (TimeoutException)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, "Getting server list timed out");
            }
            catch (Exception ex)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, $"Error while requesting updated server list from service: {ex}");
            }
        }

        private void HandleAccountInfoChangedMessage(AccountInfoChangedMessage msg)
        {
            //
            // MOST of the magic in this whole method is to work around the fact that the IVpnServer type is NOT a serializeable thing
            //  so we can't just pass the AccountServerList object into ServerListUpdatedMessage and have everything that cares
            //   about that change rehydrate with members... we have instead convert that to _our_ ServerListUpdatedMessage
            //

            if (msg == null)
            {
                return;
            }

            var acctSettingsBag = msg.Data;
            var acctServers = acctSettingsBag?.Servers;

            // With no account data, Servers is narrowed to servers whose Type is exactly "public"
            // (ordinal, case-sensitive). acctServers is null in this case too, so the
            // fetch-and-refresh branch below also runs.
            if (acctSettingsBag == null)
            {
                // Note the use of Servers instead of _servers -- we want this to propagate out like any server-list refresh
                Servers = Servers?.Where(s => string.Equals(s.Type, "public")).ToList();
            }

            // Both calls are fire-and-forget; each later replaces Servers again through
            // HandlePublishServerListMessage if it succeeds. The refresh passes forceUpdate as
            // true. Example: Data is null, so the list is first cut to public servers, then a
            // plain fetch and a forced refresh are started.
            if (acctServers == null)
            {
                // This isn't a full refresh when we PWP, but if you aren't filtering it's plenty fast and ensures your VPN seemlessly drops back onto your optimal/random/selected server
                GetServerListFromService(
                    TimeSpan.FromSeconds(15),
                    CancellationToken.None
                );
                TryRefreshServers(TimeSpan.FromMinutes(1), CancellationToken.None, true);
            }
            else
            {
                // Each account server is wrapped in a VpnServerInfo and null entries are dropped;
                // assigning a new list always counts as a change, so ServerListUpdatedMessage is
                // sent.
                Servers = acctServers
                    .Cast<IVpnServer>()
                    .ToList()
                    .Where(s => s != null)
                    .Select(s => new VpnServerInfo(s))
                    .ToList();
            }

            // Runs in every path once msg is non-null, possibly before the fetch started above has
            // returned, so the ping may use the filtered or older list.
            PingCurrentServersToRefreshCachedPings();
        }

        /// <summary>
        /// A message without servers sets Servers to null, which the selected-server handler
        /// treats as an empty list.
        /// </summary>
        private void HandlePublishServerListMessage(PublishServerListIpcMessage msg)
        {
            // The list half of initialization is marked complete even when the message carries no
            // servers, and TrySetResult makes later calls no-ops.
            Servers = msg.Servers?.ToList();
            _serverListInitTcs.TrySetResult(null);
        }

        private void HandleServerPingedMessage(ServerPingedIpcMessage msg)
        {
            // Every ping result is forwarded in-process, whether it succeeded or not; only
            // successful ones update the cache.
            ServerPingedMessage.SendWith(msg.PingResult, msg.Server.Fqdn);

            if (msg.PingResult.Success)
            {
                var value = msg.PingResult.RoundTripTime.ToString();
                var key = msg.Server.Fqdn;

                // The entry is added or overwritten, so the cache holds just the latest value per
                // FQDN.
                if (CachedAveragePings.ContainsKey(key))
                {
                    CachedAveragePings[key] = value;
                }
                else
                {
                    CachedAveragePings.TryAdd(key, value);
                }
            }
        }

        private void HandlePublishSelectedServerMessage(SelectedServerPublishIpcMessage msg)
        {
            if (msg == null)
            {
                return;
            }

            try
            {
                // A null published value means the fastest-server sentinel.
                var newServer = msg.Value ?? FastestServer;

                // Matches, not Equals, decides whether anything changed. On a match the method
                // returns early: the finally block still completes initialization, but no ping is
                // started.
                if (CurrentServer.Matches(newServer))
                {
                    return;
                }

                // A selection missing from the list is added to a copy, with a null list treated
                // as empty, so the selected server always appears in Servers before CurrentServer
                // changes. Example: Servers is [A, B] and C is published, so Servers becomes [A,
                // B, C] and is broadcast, then CurrentServer becomes C.
                if (!(Servers?.Any(s => s.Matches(newServer)) ?? false))
                {
                    var newServers = Servers?.ToList() ?? new List<VpnServerInfo>();
                    newServers.Add(newServer);
                    Servers = newServers;
                }

                CurrentServer = newServer;
            }
            finally
            {
                // The finally block marks the selected-server half of initialization complete even
                // if something above throws; such an exception still propagates and skips the ping
                // below.
                _selectedServerInitTcs.TrySetResult(null);
            }

            PingCurrentServersToRefreshCachedPings();
        }

        private Task<bool> InnerTryPingCurrentServers()
        {
            return TryPingServers(Servers, TimeSpan.FromMinutes(1), CancellationToken.None);
        }

        private Task<bool> InnerTryRefreshServers()
        {
            return TryRefreshServers(TimeSpan.FromMinutes(1), CancellationToken.None);
        }

        /// <summary>
        /// Uses the Send overload with a single type argument, reads no reply and leaves
        /// CurrentServer unchanged itself; a timeout or other error is only logged.
        /// </summary>
        private async Task RefreshSelectedServer()
        {
            try
            {
                await ObjectExtensions
                    .Resolve<ICommunicator>(this)
                    .Send<SelectedServerRequestIpcMessage>(new SelectedServerRequestIpcMessage(), CancellationToken.None, TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, "Refreshing selected server timed out");
            }
            catch (Exception ex)
            {
                ObjectExtensions.ResolveOrDefault<ILogger>(this)?.Log(AlertLevels.Error, $"Error while retrieving selected-server setting: {ex}");
            }
        }

        /// <summary>
        /// Pings are started only when an IConnectionService is registered and reports
        /// Disconnected; the returned task is not awaited.
        /// </summary>
        private void PingCurrentServersToRefreshCachedPings()
        {
            var connectionService = ObjectExtensions.ResolveOrDefault<IConnectionService>(this);
            if (connectionService != null)
            {
                var connectionState = connectionService?.ConnectionState;

                if (connectionState == ConnectionState.Disconnected)
                {
                    TryPingCurrentServers();
                }
            }
        }

        #endregion
    }
}
