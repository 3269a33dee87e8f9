/*
 * Listens for connection-failure messages from construction until disposal and turns each new
 * failure into a modal dialog. HandleConnectionFailedMessage drops repeated or older connection
 * ids, then picks one of three handlers by error type. Each handler resolves its services, builds
 * a confirmation modal view model, and dispatches work that shows the modal through the overlay
 * layer and waits for it to close. It then acts on the result: showing login after a successful
 * logout, opening a billing link, or showing a contact-support screen. Dispose unregisters the
 * message handler.
 */
using System;
using Catel.Messaging;
using WelleRo.Threading;
using WelleRo.Utilities;
using CybeDex.Enums;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Utilities;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.ViewModels;
using DrasaVo.ViewModels.Onboarding;
using DrasaVo.ViewModels.Overflow.Support;

namespace DrasaVo.Core
{
    class ConnectionFailureModalHandler : IDisposable
    {
        private readonly object _idLock = new object();
        /// <summary>
        /// Starts at -1 and only rises; the lock around the compare-and-set keeps two messages
        /// handled at once from both passing the check.
        /// </summary>
        private int _lastConnectionId = -1;

        public ConnectionFailureModalHandler()
        {
            ConnectionFailedMessage.Register(this, HandleConnectionFailedMessage);
        }

        private void HandleConnectionFailedMessage(ConnectionFailedMessage msg)
        {
            // A connection id of -1 skips the deduplication, so such messages are never dropped
            // here. Otherwise a message whose id is not above the last one seen is dropped: after
            // id 5, ids 5 and 3 return early, while id 6 is handled and becomes the new mark.
            if (msg.Data.ConnectionId != -1)
            {
                lock (_idLock)
                {
                    if (msg.Data.ConnectionId <= _lastConnectionId)
                    {
                        return;
                    }

                    _lastConnectionId = msg.Data.ConnectionId;
                }
            }

            // Only the Auth, LockedUpdateBilling and LockedOther error types produce a modal. A
            // message with no error, no type or another type does nothing, though it has still
            // advanced the id mark.
            if (msg.Data.ConnectionError?.ErrorType != null)
            {
                switch (msg.Data.ConnectionError.ErrorType)
                {
                    case ConnectionErrorType.Auth:
                        HandleAuthenticationFailure();
                        break;
                    case ConnectionErrorType.LockedUpdateBilling:
                        HandleLockedUpdateBilling();
                        break;
                    case ConnectionErrorType.LockedOther:
                        HandleLockedOther();
                        break;
                }

                return;
            }
        }

        private void HandleAuthenticationFailure()
        {
            var account         = this.Resolve<IAccountService>();
            var logger          = this.Resolve<ILogger>();
            var overlays        = this.Resolve<IOverlayLayer>();
            var secondaryLayer  = this.Resolve<ISecondaryLayer>();
            var uiHelper        = this.Resolve<IUiHelper>();

            uiHelper.Dispatch(async () =>
            {
                var failedAuthModalViewModel = new ConfirmationModalViewModel
                {
                    HeadingText     = Resources.AuthFailureHeading,
                    MessageText     = Resources.AuthFailureMessage,
                    ConfirmButtonLabel = Resources.LogIn_AllCaps,
                    HasCancelButton = false
                };

                // Logout starts before the modal is shown but is awaited only after the modal
                // closes, so it runs while the message is on screen. The login screen opens only
                // if logout returns true.
                var logoutTask = account.Logout();

                logger.Log(AlertLevels.Information, "ConnectionFailureModalHandler: Showing the failed authentication modal.");

                await overlays.Show(Overlays.ConfirmationModal, failedAuthModalViewModel);
                await overlays.WaitForClose(Overlays.ConfirmationModal);

                if (await logoutTask)
                {
                    await secondaryLayer.Show<ILoginViewModel>();
                }
            });
        }

        private void HandleLockedUpdateBilling()
        {
            var logger   = this.Resolve<ILogger>();
            var overlays = this.Resolve<IOverlayLayer>();
            var uiHelper = this.Resolve<IUiHelper>();
            var urls     = this.Resolve<IUrls>();

            uiHelper.Dispatch(async () =>
            {
                var lockedUpdateBillingModalViewModel = new ConfirmationModalViewModel
                {
                    HeadingText = Resources.UpdateBillingHeading,
                    MessageText = Resources.UpdateBillingMessage,
                    ConfirmButtonLabel = Resources.Update_AllCaps,
                    CancelButtonLabel = Resources.Cancel_AllCaps
                };

                var currentAccountService           = ObjectExtensions.ResolveOrDefault<IAccountService>(this);
                var currentAccountService_RealmId   = currentAccountService?.AccountInfo.Realm;
                // The realm string "2" selects the GN account management link. Any other realm, or
                // an account service that cannot be resolved, gives the GF link.
                var isGNAccount                     = string.Equals(currentAccountService_RealmId, "2");
                var lockUpdateBillingUrl            = isGNAccount? urls.ManageGNAccountLink : urls.ManageGFAccountLink;

                // The refresher lives only while the modal is open. Its Link is read only after
                // the user confirms, and the using block disposes it whether or not they do.
                using (var refresher = new AutoRefreshingPreAuthedLink(lockUpdateBillingUrl))
                {
                    refresher.Start();
                    refresher.Reset();

                    logger.Log(AlertLevels.Information, "ConnectionFailureModalHandler: Showing the failed locked-update-billing modal.");

                    await overlays.Show(Overlays.ConfirmationModal, lockedUpdateBillingModalViewModel);
                    await overlays.WaitForClose(Overlays.ConfirmationModal);

                    if (lockedUpdateBillingModalViewModel.Confirmed)
                    {
                        urls.TryOpenLink(refresher.Link);
                    }
                }
            });
        }

        private void HandleLockedOther()
        {
            var logger   = this.Resolve<ILogger>();
            var overlays = this.Resolve<IOverlayLayer>();
            var secondaryLayer  = this.Resolve<ISecondaryLayer>();
            var uiHelper = this.Resolve<IUiHelper>();

            uiHelper.Dispatch(async () =>
            {
                var lockedOtherModalViewModel = new ConfirmationModalViewModel
                {
                    HeadingText = Resources.LockedHeading,
                    MessageText = Resources.LockedMessage,
                    ConfirmButtonLabel = Resources.ContactSupport_AllCaps,
                    CancelButtonLabel = Resources.Cancel_AllCaps
                };

                logger.Log(AlertLevels.Information, "ConnectionFailureModalHandler: Showing the locked-other modal.");

                await overlays.Show(Overlays.ConfirmationModal, lockedOtherModalViewModel);
                await overlays.WaitForClose(Overlays.ConfirmationModal);

                // Only confirming opens the support screen; cancelling just closes the modal.
                if (lockedOtherModalViewModel.Confirmed)
                {
                    var supportVM = new ContactSupportViewModel();
                    await secondaryLayer.Show(supportVM);
                }
            });
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unregisters the same handler that the constructor registered, ending message
                    // delivery to this instance.
                    ConnectionFailedMessage.Unregister(this, HandleConnectionFailedMessage);
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
