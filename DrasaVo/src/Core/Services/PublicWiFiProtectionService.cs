/*
 * Mirrors two lists held by a separate core service over IPC: the networks currently available and
 * the networks the user trusts. Publish messages arriving on the ICommunicator replace the local
 * lists and raise AvailableNetworksChangedMessage or TrustedNetworksChangedMessage. The Try
 * methods send request messages and wait up to 15 seconds for a reply. Each IPC connection
 * triggers a refresh of both lists. Initialize completes only after each list has been published
 * at least once, and Dispose removes the IPC handlers registered in the constructor.
 */
using JaltaVan.Channels;
using JaltaVan.Messaging;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using IPC.Messages.WiFi;
using Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.Messaging;
using Catel.Collections;
using DrasaVo.Messages;

namespace DrasaVo.Core.Services
{
    /// <inheritdoc cref="IPublicWiFiProtectionService" />
    public class PublicWiFiProtectionService : IPublicWiFiProtectionService
    {
        #region Properties

        /// <inheritdoc />
        public IReadOnlyCollection<string> AvailableNetworks { get; private set; }

        /// <inheritdoc />
        public IReadOnlyCollection<string> TrustedNetworks { get; private set; }
        
        #endregion

        #region Constructors

        /// <nodoc />
        public PublicWiFiProtectionService()
        {
            _availableNetworksInitTcs = new TaskCompletionSource<object>();
            _trustedNetworksInitTcs = new TaskCompletionSource<object>();
            // The initialization task finishes only when both sources have been completed by their
            // handlers. It has no timeout of its own.
            _initializationTask = Task.WhenAll(_availableNetworksInitTcs.Task, _trustedNetworksInitTcs.Task);

            // Starts empty rather than null because the trusted-networks handler diffs against it.
            // AvailableNetworks stays null until its first publish message.
            TrustedNetworks = new List<string>();

            IpcConnectedMessage.Register(this, new Action<IpcConnectedMessage>(msg =>
            {
                // The returned tasks are not awaited. Each one catches and logs its own failures
                // and returns false.
                TryRefreshAvailableNetworks();
                TryRefreshTrustedNetworks();
            }));

            var communicator = this.Resolve<ICommunicator>();
            communicator.Register<PublishAvailableNetworksIpcMessage>(HandlePublishAvailableNetworksMessage);
            communicator.Register<PublishTrustedNetworksIpcMessage>(HandlePublishTrustedNetworksMessage);
        }
        #endregion

        #region IDisposable

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
        }

        /// <inheritdoc cref="IDisposable" />
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            var communicator = this.ResolveOrDefault<ICommunicator>();
            // Unregistering is skipped when no communicator can be resolved.
            communicator?.Unregister<PublishAvailableNetworksIpcMessage>(HandlePublishAvailableNetworksMessage);
            communicator?.Unregister<PublishTrustedNetworksIpcMessage>(HandlePublishTrustedNetworksMessage);
        }
        #endregion

        /// <inheritdoc />
        public Task Initialize()
        {
            return _initializationTask;
        }

        /// <inheritdoc />
        public async Task<bool> TryRefreshAvailableNetworks()
        {
            var logger = this.ResolveOrDefault<ILogger>();
            try
            {
                logger?.Log(AlertLevels.Info, "Refreshing available networks");
                // Sends the Request instance and waits for a reply of the same type. The reply is
                // discarded; AvailableNetworks is only assigned in
                // HandlePublishAvailableNetworksMessage. True means a reply arrived within 15
                // seconds, not that the list changed.
                await this.Resolve<ICommunicator>()
                    .Send<PublishAvailableNetworksIpcMessage, PublishAvailableNetworksIpcMessage>(
                        PublishAvailableNetworksIpcMessage.Request, CancellationToken.None, TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                // A timeout is logged separately from other failures, and both make the method
                // return false.
                logger?.Log(AlertLevels.Error, "Timed out while trying to get list of available networks");
            }
            catch (Exception e)
            {
                logger?.Log(AlertLevels.Error, $"Failed to get list of available networks: {e}");
            }

            return false;
        }

        /// <inheritdoc />
        public async Task<bool> TryRefreshTrustedNetworks()
        {
            var logger = this.ResolveOrDefault<ILogger>();
            try
            {
                logger?.Log(AlertLevels.Info, "Refreshing trusted networks");
                // Uses the same request-and-wait pattern as TryRefreshAvailableNetworks, but for
                // the trusted list.
                await this.Resolve<ICommunicator>()
                    .Send<PublishTrustedNetworksIpcMessage, PublishTrustedNetworksIpcMessage>(
                        PublishTrustedNetworksIpcMessage.Request, CancellationToken.None, TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                logger?.Log(AlertLevels.Error, $"Timed out while trying to get list of trusted networks");
            }
            catch (Exception e)
            {
                logger?.Log(AlertLevels.Error, $"Failed to get list of trusted networks: {e}");
            }

            return false;
        }

        /// <inheritdoc />
        public async Task<bool> TryAddTrustedNetwork(string network)
        {
            // Wraps the single network as the added list, with nothing removed. Success is judged
            // by TryUpdateTrustedNetworksAndWaitForResponse against the reply.
            return await TryUpdateTrustedNetworksAndWaitForResponse(new List<string> { network }, null).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<bool> TryRemoveTrustedNetwork(string network)
        {
            // Mirror of TryAddTrustedNetwork, with the network placed in the removed list.
            return await TryUpdateTrustedNetworksAndWaitForResponse(null, new List<string> { network }).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles the `PublishAvailableNetworksIpcMessage` after it 
        /// has been received from the IPC channel. The message contains
        /// possibly-outdated info about available network for connecting through
        /// (VPN Hotspot, Public Wi-Fi).
        /// </summary>
        /// <param name="message">The deserialized Available Networks message.</param>
        private void HandlePublishAvailableNetworksMessage(PublishAvailableNetworksIpcMessage message)
        {
            if (message == null)
            {
                return;
            }

            this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, $"Updating available networks");
            // A message with a null list is treated as an empty list, not ignored.
            AvailableNetworks = message.Networks?.ToList() ?? new List<string>();
            // TrySetResult only takes effect the first time. Later messages update the list
            // without touching the initialization task.
            _availableNetworksInitTcs.TrySetResult(null);
            DrasaVo.Messages.AvailableNetworksChangedMessage.SendWith(null);
        }

        /// <summary>
        /// Handles the `PublishTrustedNetworksIpcMessage` after it 
        /// has been received from the IPC channel. The message contains
        /// possibly-outdated info about trusted networks.
        /// </summary>
        /// <param name="message">The deserialized Trusted Networks message.</param>
        private void HandlePublishTrustedNetworksMessage(PublishTrustedNetworksIpcMessage message)
        {
            if (message == null)
            {
                return;
            }

            var logger = this.ResolveOrDefault<ILogger>();
            logger?.Log(AlertLevels.Info, $"Updating trusted networks");
            var newTrustedNetworkList = message.Networks?.ToList() ?? new List<string>();

            // ReSharper disable AccessToModifiedClosure
            newTrustedNetworkList.Where(n => !TrustedNetworks.Contains(n)).ForEach(n =>
            {
                logger?.Log(AlertLevels.Trace, $"Added `{n}` to trusted-networks list");
            });
            TrustedNetworks.Where(n => !newTrustedNetworkList.Contains(n)).ForEach(n =>
            {
                logger?.Log(AlertLevels.Trace, $"Removed `{n}` from trusted-networks list");
            });
            // ReSharper restore AccessToModifiedClosure

            TrustedNetworks = newTrustedNetworkList;
            _trustedNetworksInitTcs.TrySetResult(null);
            // Listeners get no payload and must read TrustedNetworks themselves.
            DrasaVo.Messages.TrustedNetworksChangedMessage.SendWith(null);
        }

        /// <summary>
        /// Sends an `UpdateTrustedNetworksIpcMessage` request to the core-service
        /// and awaits a response.
        /// </summary>
        /// <param name="added">An enumerable collection of networks to add to the list of Trusted networks.</param>
        /// <param name="removed">An enumerable collection of networks to add remove from the list of Trusted networks.</param>
        /// <returns>A `PublishTrustedNetworksIpcMessage` indicating the success of the operation and an updated list of currently "trusted" networks.</returns>
        private async Task<bool> TryUpdateTrustedNetworksAndWaitForResponse(IList<string> added, IList<string> removed)
        {
            var logger = this.ResolveOrDefault<ILogger>();

            try
            {
                var channel = this.Resolve<ICommunicator>();
                var tag = channel.GetNewTag();
                var timeout = TimeSpan.FromSeconds(15);

                // Sends the add/remove request and waits up to 15 seconds for a
                // PublishTrustedNetworksIpcMessage reply. The reply is used only to judge success
                // and is not stored in TrustedNetworks.
                var response = (await channel.Send<PublishTrustedNetworksChangedIpcMessage, PublishTrustedNetworksIpcMessage>(
                    new PublishTrustedNetworksChangedIpcMessage(added, removed), CancellationToken.None, timeout, tag).ConfigureAwait(false));

                var returnedNetworks = response?.Networks;
                
                // With no networks in the reply, the call succeeds only if nothing was to be
                // added, since removals are then trivially met. Adding [X] against an empty reply
                // returns false.
                if (returnedNetworks == null || returnedNetworks.Count <= 0)
                {
                    return added is null || added.Count <= 0;
                }

                // Otherwise every non-null added network must appear in the reply and every
                // non-null removed one must be absent. A null list counts as satisfied through the
                // != false check. Example: added [X] with reply [X, Y] gives true, while removed
                // [Y] with the same reply gives false.
                return added?.Where(n => n != null).All(n => returnedNetworks.Contains(n)) != false && 
                       removed?.Where(n => n != null).All(n => !returnedNetworks.Contains(n)) != false;
            }
            catch (TimeoutException)
            {
                logger?.Log(AlertLevels.Error, "Timed out while trying to update trusted networks");
            }
            catch (Exception e)
            {
                logger?.Log(AlertLevels.Error, $"Failed to update trusted networks: {e}");
            }

            // Timeouts and other exceptions are logged and reported as false.
            return false;
        }

        #pragma warning disable IDE1006 // Naming Styles
        private readonly object _syncObject = new object();
        #pragma warning restore IDE1006 // Naming Styles

        private readonly TaskCompletionSource<object> _availableNetworksInitTcs;

        private readonly TaskCompletionSource<object> _trustedNetworksInitTcs;

        private readonly Task _initializationTask;
    }
}
