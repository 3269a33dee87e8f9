/*
 * Mirrors the VPN connection state published over IPC by the service on the other end of the
 * channel, and sends connect and disconnect requests back over that channel. Connect attempts come
 * from callers of TryConnect, from ConnectToServerRequestMessage and from an auto-connect once
 * service initialization finishes. The public TryConnect, the server-request handler and the
 * auto-connect check for a forced update before connecting. Each PublishConnectionStateIpcMessage
 * updates counts, country code, IP address and state, then sends start and end messages chosen
 * from the old and new status. The task from Initialize completes once the first published state
 * has been handled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.Messaging;
using IPC.Messages;
using IPC.Messages.Connections;
using Log;
using JaltaVan.Channels;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Structs;
using DrasaVo.Core.Interfaces;
using DrasaVo.Messages;
using DrasaVo.Messages.Data;

namespace DrasaVo.Core.Services
{
    public class ConnectionService : IConnectionService, IInitializable
    {
        /// <summary>
        /// Completed in the finally block of HandlePublishConnectionStateMessage, so it finishes
        /// after the first published state, even one that is ignored or throws; TrySetResult makes
        /// later completions no-ops.
        /// </summary>
        private readonly TaskCompletionSource<object> _initializationTaskCompletionSource;
        /// <summary>
        /// Guards _hasInitializedConnectOnLaunch so that concurrent Initialize calls schedule the
        /// launch auto-connect only once.
        /// </summary>
        private readonly object _syncObject = new object();
        private readonly ITroubleshootingWizard _troubleshootingWizard;

        private bool _hasInitializedConnectOnLaunch;
        private ConnectionState _currentState;
        /// <summary>
        /// Raised after counts, country code and IP address are refreshed, even when the published
        /// state equals the current one; it is not raised for an ignored duplicate Connected
        /// message.
        /// </summary>
        public event Action ConnectionStatePublished;
        /// <summary>
        /// Initializes a new instance of the ConnectionService.
        /// </summary>
        public ConnectionService()
        {
            _initializationTaskCompletionSource = new TaskCompletionSource<object>();
            _troubleshootingWizard = new TroubleshootingWizard();
            ConnectToServerRequestMessage.Register(this, HandleConnectToServerRequestMessage);
            // On every IPC connection the current state is requested from the other side; the
            // result of the request is not used here.
            IpcConnectedMessage.Register(this, msg => TryUpdateState());

            // Published states drive every state change, since ConnectionState has only a private
            // setter.
            this.Resolve<ICommunicator>().Register<PublishConnectionStateIpcMessage>(HandlePublishConnectionStateMessage);
        }

        public ConnectionCountInfo ConnectionCounts { get; private set; }
        public ConnectionInfo? CurrentConnection { get; private set; }
        public string CountryCode { get; private set; }

        public int Disconnects { get; private set; }
        public string IpAddress { get; private set; }
        /// <summary>
        /// Gets the ConnectionState.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get { return _currentState; }

            private set
            {
                // Only a real change is broadcast, so assigning the same state twice sends a
                // single ConnectionStateChangedMessage.
                if (value != _currentState)
                {
                    _currentState = value;
                    ConnectionStateChangedMessage.SendWith(value);
                }
            }
        }

        public Task Initialize()
        {
            lock (_syncObject)
            {
                if (!_hasInitializedConnectOnLaunch)
                {
                    // ContinueWith runs the auto-connect whenever the wait ends, faulted or not,
                    // and the continuation is not awaited, so Initialize never waits on the
                    // connection attempt.
                    this.Resolve<IServicesManager>().WaitForInitialization().ContinueWith(__ => ConnectOnAppStartIfSet());
                    _hasInitializedConnectOnLaunch = true;
                }
            }

            // Independent of the auto-connect; this task completes when the first published state
            // is handled.
            return _initializationTaskCompletionSource.Task;
        }

        public async Task<bool> TryConnect(FenlatecConnectCause cause, CancellationToken token, TimeSpan timeout, Protocol? protocol = null, VpnServerInfo? server = null)
        {
            // A required forced update shows its modal and fails the attempt without sending any
            // request.
            if (CheckForceUpdateRequired())
            {
                return false;
            }
            return await TryConnectInternal(cause, token, timeout, protocol, server);
        }

        public Task<bool> TryConnect(FenlatecConnectCause fenlatecConnectCause)
        {
            // Uses no cancellation and a ten-minute timeout.
            return TryConnect(fenlatecConnectCause, CancellationToken.None, TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// Unlike TryConnect, skips the forced-update check. On success it records the network byte
        /// baseline and returns true; on a failed response it sends ConnectionFailedMessage;
        /// timeouts and other exceptions are logged and give false.
        /// </summary>
        public async Task<bool> TryConnectInternal(FenlatecConnectCause cause, CancellationToken token, TimeSpan timeout, Protocol? protocol = null, VpnServerInfo? server = null)
        {
            try
            {
                var settingsService = this.ResolveOrDefault<ISimpleSettingsService>();
                var useFastestServer = settingsService?.FastestServerIsSelected == true;
                // An explicit server wins; otherwise the fastest-server entry is used when that
                // setting is selected, else the servers service's current server, which stays null
                // if no such service resolves.
                server ??= useFastestServer ? ServersService.FastestServer : this.ResolveOrDefault<IServersService>()?.CurrentServer;

                //If we are connecting to the fastest server the server handling the vpn 
                // A server that matches the fastest server is sent as null, leaving the choice of
                // server to the helper service.
                if (server?.Matches(ServersService.FastestServer) == true)
                {
                    server = null;
                }
                var msg = new ConnectRequestIpcMessage(cause, token, protocol, server);

                // An existing connection is disconnected first with the VpnReconnection cause; the
                // result is not checked, so the connect request is sent either way.
                if(ConnectionState.Status == ConnectionStatus.Connected)
                {
                    await TryDisconnect(FenlatecDisconnectCause.VpnReconnection, token, timeout).ConfigureAwait(false);
                }

                var response = await this.Resolve<ICommunicator>().Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(msg, token, timeout).ConfigureAwait(false);

                // Both conditions are needed: a succeeded response with null Info falls through to
                // ConnectionFailedMessage and returns false.
                if (response.Succeeded && response.Info != null)
                {
                    //We need to store connection NW bytes at the point of connection, due to using a static class
                    var uiSettings = this.Resolve<IUiSettings>();
                    // The baseline is only refreshed when a previous value exists; while it is
                    // null it stays null. Item1 is stored as received bytes and Item2 as sent
                    // bytes, as strings, then saved.
                    if (uiSettings != null && uiSettings.TotalBytesReceivedBeforeConnect != null)
                    {
                        var network = new Network.NetworkReceivedSentBytes();
                        var currentBytes = network.ReceivedSentBytes();
                        uiSettings.TotalBytesReceivedBeforeConnect = currentBytes.Item1.ToString();
                        uiSettings.TotalBytesSentBeforeConnect = currentBytes.Item2.ToString();
                        uiSettings.Save();
                    }
                    return true;
                }

                ConnectionFailedMessage.SendWith(new ConnectionFailedData(response.Error, response.ConnectionId));
            }
            catch (TimeoutException)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, "Connecting timed out");
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"{nameof(ConnectionService)} encountered error while attempting to connect: {e}");
            }

            return false;
        }

        public Task<bool> TryDisconnect(FenlatecDisconnectCause cause)
        {
            // Uses no cancellation and a one-minute timeout.
            return TryDisconnect(cause, CancellationToken.None, TimeSpan.FromMinutes(1));
        }

        public async Task<bool> TryDisconnect(FenlatecDisconnectCause cause, CancellationToken token, TimeSpan timeout)
        {
            try
            {
                var msg = new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated);
                var response = await this.Resolve<ICommunicator>().Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(msg, token, timeout).ConfigureAwait(false);

                // Only a response with Disconnected set counts as success; any other response
                // returns false.
                if (response.Disconnected)
                {
                    return true;
                }
            }
            catch (TimeoutException)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, "Disconnecting timed out");
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"{nameof(ConnectionService)} encountered error while attempting to connect: {e}");
            }

            return false;
        }

        private void HandleConnectToServerRequestMessage(ConnectToServerRequestMessage msg)
        {
            if (CheckForceUpdateRequired())
            {
                return;
            }

            // A null message or missing FQDN picks the fastest server; otherwise the first listed
            // server matching the request is used, falling back to the fastest server when none
            // matches or the list is null.
            var server = msg?.Data.Fqdn == null ? ServersService.FastestServer : this.ResolveOrDefault<IServersService>().Servers?.Where(s => s.Matches(msg.Data)).FirstOrDefault() ?? ServersService.FastestServer;

            // The connect task is not awaited, so the started message below is sent at once,
            // before the outcome is known.
            TryConnect(FenlatecConnectCause.ServerOverride, CancellationToken.None, TimeSpan.FromMinutes(10), server: server);
            
            //SEND THE MESSAGE AGAIN TO CONFIRM WITH THE POP OVER THAT WE ARE CONNECTING
            ConnectToServerStartedMessage.SendWith(server);
        }

        private void HandlePublishConnectionStateMessage(PublishConnectionStateIpcMessage msg)
        {
            try
            {
                var connectionInfo = msg.Connection;
                var newState = msg.State;
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Debug, $"{nameof(ConnectionService)}.{nameof(HandlePublishConnectionStateMessage)}:" + $" Old = {ConnectionState}; New = {newState}");

                // Special case: we'll receive a double message at initialization, but keep out the first one
                if (newState.Status == ConnectionStatus.Connected && (connectionInfo == null || Equals(connectionInfo, CurrentConnection)))
                {
                    return;
                }

                ConnectionCounts = msg.ConnectionCounts;
                CountryCode = msg.CountryCode;
                IpAddress = msg.IpAddress;
                ConnectionStatePublished?.Invoke();

                // After counts and the event, an unchanged state ends the handling.
                if (newState == ConnectionState)
                {
                    return;
                }

                // do not propagate messages if the user is not connected (which is the event that triggers
                // the troubleshooting process) and the troubleshooting wizard is on.
                if (_troubleshootingWizard.IsTroubleshooting && newState.Status != ConnectionStatus.Connected)
                {
                    // The stored state is left as it was, so the next published state is compared
                    // against the older one.
                    return;
                }

                var oldState = ConnectionState;
                ConnectionState = newState;

                // Entry messages follow the new status. Disconnected to Connecting sends
                // ConnectStartedMessage; Connecting to Reconnecting does not, as both count as one
                // connect phase.
                switch (newState.Status)
                {
                    case ConnectionStatus.Connecting:
                    case ConnectionStatus.Reconnecting:
                        if (oldState.Status != ConnectionStatus.Reconnecting && oldState.Status != ConnectionStatus.Connecting)
                        {
                            ConnectStartedMessage.SendWith();
                        }
                        break;
                    case ConnectionStatus.Connected:
                        if (connectionInfo != null)
                        {
                            CurrentConnection = connectionInfo;
                            ConnectionStartedMessage.SendWith(new ConnectionStartedData(connectionInfo.Value, msg.ConnectionId));
                        }
                        break;
                    case ConnectionStatus.Disconnecting:
                        DisconnectStartedMessage.SendWith();
                        break;
                    case ConnectionStatus.Disconnected:
                        // Clearing the connection lets a later Connected message with the same
                        // info pass the duplicate filter above.
                        CurrentConnection = null;
                        ConnectionEndedMessage.SendWith(new ConnectionEndedData(msg.DisconnectCause, msg.ConnectionError, msg.ConnectionId));
                        break;
                }

                // Exit messages follow the old status and are sent after the entry messages.
                // Reconnecting to Connected sends ConnectionStartedMessage, then
                // ConnectEndedMessage; leaving Disconnecting always sends DisconnectEndedMessage.
                switch (oldState.Status)
                {
                    case ConnectionStatus.Connecting:
                    case ConnectionStatus.Reconnecting:
                        if (newState.Status != ConnectionStatus.Reconnecting && newState.Status != ConnectionStatus.Connecting)
                        {
                            ConnectEndedMessage.SendWith();
                        }
                        break;
                    case ConnectionStatus.Disconnecting:
                        DisconnectEndedMessage.SendWith();
                        break;
                }
            }
            finally
            {
                // In finally, so a throwing handler still releases callers awaiting Initialize.
                _initializationTaskCompletionSource.TrySetResult(null);
            }
        }

        private async Task ConnectOnAppStartIfSet()
        {
            // Auto-connects only when the launch setting is on, the state is Disconnected and no
            // forced update applies; it goes through the resolved IConnectionService with a
            // 15-minute timeout.
            if (this.Resolve<ISimpleSettingsService>().ConnectOnLaunch && ConnectionState.Status == ConnectionStatus.Disconnected && !CheckForceUpdateRequired())
            {
                this.Resolve<ILogger>().Log(AlertLevels.Info, "Triggering connection on app start");
                await this.Resolve<IConnectionService>().TryConnect(FenlatecConnectCause.AppLaunch, CancellationToken.None, TimeSpan.FromMinutes(15)).ConfigureAwait(false);
            }
        }

        private async Task<bool> TryUpdateState(CancellationToken? cancellationToken = null)
        {
            try
            {
                // The response is discarded; true only means the request finished within 15
                // seconds.
                await this.Resolve<ICommunicator>().Send<PublishConnectionStateRequestIpcMessage, PublishConnectionStateIpcMessage>(new PublishConnectionStateRequestIpcMessage(), cancellationToken ?? CancellationToken.None, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, "Updating connection state timed out");
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Error while trying to update connection state: {e}");
            }

            return false;
        }

        private bool CheckForceUpdateRequired()
        {
            try
            {
                var update = this.ResolveOrDefault<IUpdateService>();
                // Connecting is blocked only when a forced update is required and the OS is
                // supported.
                if (update != null && update.IsForceUpdateRequired && update.IsOSSupported)
                {
                    this.Resolve<IModalOverlayHelper>().ShowForceAppUpdateModal();
                    return true;
                }
            }
            catch (Exception e)
            {
                // A failed check is logged and returns false, so connecting is not blocked.
                this.Resolve<ILogger>().Log(AlertLevels.Error, $"Failed to check whether Force Update is required. Error:{e.Message}");
            }

            return false;
        }
    }
}
