/*
 * Turns connection lifecycle messages into user-facing toasts: the constructor subscribes handlers
 * for started, ended and failed connections, and Dispose removes them. The ended and failed
 * handlers share _lastConnectionEndedOrFailedId under _idLock, so only the first of them for a
 * given connection ID can raise a toast. Started messages track their own ID. ResolveErrorMessage
 * maps a connection error to localized text, preferring the error's own message. Its result also
 * decides when a missing driver is reported through a reinstall modal instead of a toast, and
 * confirming that modal sends a reinstall request to the service over IPC.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using JaltaVan.Channels;
using CybeDex.Enums;
using IPC.Messages;
using Log;
using DrasaVo.ViewModels;
using DrasaVo.Localization;
using CalroNor;
using Catel.Messaging;
using DrasaVo.Messages;
using DrasaVo.Core.Interfaces;
using CybeDex;
using WelleRo.Utilities;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.Enums;

namespace DrasaVo.Core
{
    internal partial class ConnectionStatusToastHandler : IDisposable
    {
        /// <summary>
        /// Set by the first Dispose(bool) call so later calls do not unregister the handlers again.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Held around each read-compare-write of the two ID fields, so two messages handled at
        /// once cannot both pass the check for the same ID.
        /// </summary>
        private readonly object _idLock = new object();
        /// <summary>
        /// Highest connection ID seen by the ended or failed handler. It starts at -1 and is only
        /// raised, so after ID 7 fails, an ended message for ID 7 is skipped.
        /// </summary>
        private int _lastConnectionEndedOrFailedId = -1;
        /// <summary>
        /// Kept separate from the ended/failed ID so a started message is never suppressed by an
        /// ended or failed one.
        /// </summary>
        private int _lastConnectionStartedId = -1;

        /// <summary>
        /// Subscribes on construction, so the instance reacts to messages from the moment it exists
        /// until Dispose is called.
        /// </summary>
        public ConnectionStatusToastHandler()
        {
            ConnectionEndedMessage.Register(this, HandleConnectionEndedMessage);
            ConnectionFailedMessage.Register(this, HandleConnectionFailedMessage);
            ConnectionStartedMessage.Register(this, HandleConnectionStartedMessage);
        }

        private void HandleConnectionEndedMessage(ConnectionEndedMessage msg)
        {
            // This check runs before the duplicate check, so a repeated message still opens the
            // modal, and this path does not record the connection ID.
            if (string.Equals(ResolveErrorMessage(msg.Data.ConnectionError), Resources.WireGuardErrorWintunNotInstalled))
            {
                // Wintun is not installed.
                ShowReInstallModal(Resources.ReinstallModalMessageForWintun);
                return;
            }

            lock (_idLock)
            {
                // We usually get a ConnectionEndedMessage or ConnectionFailedMessage (not both)
                // triggered from the service to deal with a disconnect; however, in rare cases,
                // it seems like we get both. In order to keep from showing a confusing pair of
                // error and disconnect toasts when this happens, prevent the second message
                // from triggering its associated toast.
                if (msg.Data.ConnectionId <= _lastConnectionEndedOrFailedId)
                {
                    this.ResolveOrDefault<ILogger>().Log(AlertLevels.Debug, $"Skipping connection-ended message for connection with ID {msg.Data.ConnectionId} (last seen ID = {_lastConnectionEndedOrFailedId})");
                    return;
                }
                // Recording the ID before any toast means a failed message for the same connection
                // arriving afterwards is ignored. Unlike the failed handler, ID -1 is not exempt
                // here, and since the field never drops below -1, such a message is always
                // skipped.
                _lastConnectionEndedOrFailedId = msg.Data.ConnectionId;
            }


            // An error outranks the disconnect cause: the toast shows the numeric code, then the
            // resolved text, e.g. code 5 with message "X" gives "5 - X", and offers Reconnect.
            if (msg.Data.ConnectionError != null)
            {
                ToastHelper.ShowToast(
                    Resources.ConnectionDropped,
                    $"{msg.Data.ConnectionError.Code} - {ResolveErrorMessage(msg.Data.ConnectionError)}",
                    ToastButton.Reconnect,
                    ToastLength.Long,
                    ToastIconType.Error,
                    false);
                return;
            }

            // A missing cause counts as not manual. A manual disconnect gets an empty body, a
            // Connect button and a medium length; any other cause shows the dropped text with
            // Reconnect and stays up far longer.
            bool manualReason = msg.Data.DisconnectCause?.IsManualReason() ?? false;
            ToastHelper.ShowToast(
                Resources.Disconnected,
                manualReason ? "" : Resources.ConnectionDropped,
                manualReason ? ToastButton.Connect : ToastButton.Reconnect,
                manualReason ? ToastLength.Medium : ToastLength.AlmostForever,
                ToastIconType.Disconnected,
                false);
        }

        /// <summary>
        /// A "Connected" toast, once per connection: a repeat of a connection already seen is
        /// dropped, as for the ended and failed toasts.
        /// </summary>
        private void HandleConnectionStartedMessage(ConnectionStartedMessage msg)
        {
            lock (_idLock)
            {
                // ID -1 always passes and is also stored, so after it any ID passes again. For
                // example, 5, then -1, then 5 shows three toasts; otherwise an ID at or below the
                // last one is a repeat.
                if (msg.Data.ConnectionId != -1 && msg.Data.ConnectionId <= _lastConnectionStartedId)
                {
                    return;
                }

                _lastConnectionStartedId = msg.Data.ConnectionId;
            }

            ToastHelper.ShowToast(
                Resources.Connected,
                msg.Data.ConnectionInfo.Server.Location ?? "",
                ToastButton.None,
                ToastLength.Short,
                ToastIconType.Connected,
                false);
        }

        private void HandleConnectionFailedMessage(ConnectionFailedMessage msg)
        {
            // Messages with ID -1 skip duplicate tracking entirely: they are never dropped and do
            // not move the stored ID.
            if (msg.Data.ConnectionId != -1)
            {
                lock (_idLock)
                {
                    if (msg.Data.ConnectionId <= _lastConnectionEndedOrFailedId)
                    {
                        // Dup of a just-seen ConnectionFailed message. Ignore the repeats.
                        return;
                    }
                    // The field is shared with the ended handler, so a later ended message for
                    // this connection shows no toast.
                    _lastConnectionEndedOrFailedId = msg.Data.ConnectionId;
                }
            }


            // With no error nothing is shown. The ID has still been recorded above, so a later
            // ended message for the same connection is suppressed too.
            if (msg.Data.ConnectionError == null)
            {
                return;
            }
            // Any resolved text equal to the TAP adapter message selects the modal, including a
            // server-supplied message with that exact text. AdapterReset and ReadTunFailed map to
            // the same text, so they open the modal as well.
            if (string.Equals(ResolveErrorMessage(msg.Data.ConnectionError), Resources.OpenVpnErrorTapAdapter))
            {
                // TAP adapter is not installed.
                ShowReInstallModal(Resources.ReinstallModalMessageForTAP);
            }
            else
            {

                // Same "code - text" body as the ended handler's error toast, under the
                // failed-to-connect title.
                ToastHelper.ShowToast(
                    Resources.FailedToConnect,
                    $"{msg.Data.ConnectionError.Code} - {ResolveErrorMessage(msg.Data.ConnectionError)}",
                    ToastButton.Reconnect,
                    ToastLength.Long,
                    ToastIconType.Error,
                    true);
            }
        }


        /// <summary>
        /// After the first call the flag blocks any further unregistering, so repeated Dispose
        /// calls are harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ConnectionEndedMessage.Unregister(this, HandleConnectionEndedMessage);
                    ConnectionFailedMessage.Unregister(this, HandleConnectionFailedMessage);
                    ConnectionStartedMessage.Unregister(this, HandleConnectionStartedMessage);
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Must be called to stop the handlers from reacting to further messages, since only this
        /// path unregisters them.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// A non-empty Message on the error wins outright. Otherwise the code is tried in order as
        /// a general VPN code, a WireGuard code and finally an OpenVPN code. A null error yields
        /// code -1, which takes the same path and ends at the unknown-error text unless one of the
        /// enums defines -1.
        /// </summary>
        private string ResolveErrorMessage(ConnectionError? connectionError)
        {
            if (!string.IsNullOrEmpty(connectionError?.Message))
            {
                return connectionError?.Message!;
            }

            int code = connectionError?.Code ?? -1;

            // General VPN error.
            if (Enum.IsDefined(typeof(GeneralVpnErrorCode), code))
            {
                // A code defined in this enum but absent from the switch falls through to the
                // WireGuard and OpenVPN checks instead of returning here.
                switch ((GeneralVpnErrorCode)code)
                {
                    case GeneralVpnErrorCode.ErrorSuccess:
                        // An empty result makes the toast body "<code> - " with nothing after the
                        // dash.
                        return string.Empty;
                    case GeneralVpnErrorCode.FailureApiCheck:
                        return Resources.GeneralVpnErrorApiCheckFailure;
                    case GeneralVpnErrorCode.FailureFastestServer:
                        return Resources.GeneralVpnErrorFastestServer;
                    case GeneralVpnErrorCode.FailurePowerStateChange:
                        return Resources.GeneralVpnErrorPowerStateChange;
                }
            }

            // WireGuard error.
            if (Enum.IsDefined(typeof(WireGuardErrorType), connectionError?.Code ?? -1))
            {
                // Several distinct WireGuard failures share one service-handling text, so the
                // toast tells them apart only by the number in front.
                switch ((WireGuardErrorType)code)
                {
                    case WireGuardErrorType.WireGuardInvalidConfig:
                        return Resources.WireGuardErrorWithConfigFile;
                    case WireGuardErrorType.WireGuardSetConfigurationFailed:
                    case WireGuardErrorType.WireGuardCreateAdapterFailed:
                    case WireGuardErrorType.WireGuardServiceNotStarted:
                    case WireGuardErrorType.WireGuardConfigHandlingFailed:
                    case WireGuardErrorType.WinTunInstallation:
                    case WireGuardErrorType.WireGuardLaunchFailed:
                    case WireGuardErrorType.WireGuardNetworkSetupFailed:
                        return Resources.WireGuardErrorWhileHandlingService;
                    case WireGuardErrorType.CanNotFindWireGuardService:
                        return Resources.WireGuardErrorTunnelLibraryNotFound;
                    case WireGuardErrorType.ConfigProcessingFailed:
                        return Resources.WireGuardErrorFailedToProcessConfig;
                    case WireGuardErrorType.WintunNotInstalled:
                        // HandleConnectionEndedMessage compares against this text to open the
                        // Wintun reinstall modal.
                        return Resources.WireGuardErrorWintunNotInstalled;
                    case WireGuardErrorType.AuthFailedWireGuard:
                        // WireGuard authentication failures reuse the OpenVPN authentication text.
                        return Resources.OpenVpnErrorAuthentication;
                    case WireGuardErrorType.WireGuardNTMissing:
                        return Resources.WireGuardErrorWireGuardNTMissing;
                }
            }

            // Any code not returned above is cast to the OpenVPN enum without an IsDefined check,
            // so unmatched values land on default.
            switch ((OpenVpnErrorCode)code)
            {
                case OpenVpnErrorCode.Success:
                    return string.Empty;
                case OpenVpnErrorCode.AdapterReset:
                case OpenVpnErrorCode.ReadTunFailed:
                case OpenVpnErrorCode.TapAdapterNotFound:
                    // HandleConnectionFailedMessage compares against this text, so all three codes
                    // lead to the TAP reinstall modal.
                    return Resources.OpenVpnErrorTapAdapter;
                case OpenVpnErrorCode.PingTimeout:
                case OpenVpnErrorCode.NetworkUnreachableDuringStart:
                case OpenVpnErrorCode.ExitWithErrorDuringStart:
                    return Resources.OpenVpnErrorNetworkConnection;
                case OpenVpnErrorCode.ProcessCrashed:
                case OpenVpnErrorCode.FailedToStart:
                case OpenVpnErrorCode.StartupTimeout:
                case OpenVpnErrorCode.cmdQueueOverflow:
                case OpenVpnErrorCode.socketError:
                case OpenVpnErrorCode.udpSocket:
                case OpenVpnErrorCode.wintunInitFailed:
                    return Resources.OpenVpnErrorProcess;
                case OpenVpnErrorCode.ServerDoesNotSupportLZO:
                    return Resources.OpenVpnErrorInitialization;
                case OpenVpnErrorCode.AuthFailed:
                    return Resources.OpenVpnErrorAuthentication;
                case OpenVpnErrorCode.PropertyFileNotFound:
                    return Resources.OpenVpnErrorPropertyFile;
                case OpenVpnErrorCode.CertificateExpired:
                    return Resources.OpenVpnErrorCertificate;
                case OpenVpnErrorCode.RouteAdditionFailed:
                    return Resources.OpenVpnErrorRouteAddition;
                case OpenVpnErrorCode.BandwidthLimitExceeded:
                    return Resources.OpenVpnErrorBandwidth;
                case OpenVpnErrorCode.CannotReachInternet:
                    return Resources.OpenVpnErrorCannotReachInternet;
                case OpenVpnErrorCode.connectionLost:
                    return Resources.OpenVpnErrorServerConnection;
                default:
                    return Resources.GeneralVpnErrorUnknown;
            }
        }

        /// <summary>
        /// Builds a confirmation modal on the UI dispatcher and, if the user confirms it, sends the
        /// reinstall request. The caller returns without waiting for the modal.
        /// </summary>
        private void ShowReInstallModal(string message)
        {
            Log.ILogger? logger;
            try
            {
                // Resolved before dispatching so the delegate captures the logger.
                logger = this.Resolve<Log.ILogger>();
                var uiHelper = this.Resolve<IUiHelper>();
                uiHelper.DispatchAsync(async () =>
                {
                    var reinstallViewModel = new ConfirmationModalViewModel
                    {
                        HeadingText = Resources.UnableToConnect,
                        MessageText = message,
                        ConfirmButtonLabel = Resources.Reinstall_AllCaps,
                        CancelButtonLabel = Resources.Cancel_AllCaps
                    };

                    logger.Log(AlertLevels.Informational, $"ShowReInstallModal: Showing reinstall modal.");
                    var overlays = this.Resolve<IOverlayLayer>();
                    await overlays.Show(Overlays.ConfirmationModal, reinstallViewModel);
                    // Waiting for close means Confirmed is read only after the user has dismissed
                    // the modal.
                    await overlays.WaitForClose(Overlays.ConfirmationModal);

                    if (reinstallViewModel.Confirmed)
                    {
                        SendReinstallRequest();
                    }
                });
            }
            catch (Exception e)
            {
                // A failure here is logged at debug level only, and the modal is simply not shown.
                this.Resolve<Log.ILogger>().Log(AlertLevels.Debug, "ShowReInstallModal threw an exception: " + e.Message);
            }
        }

        /// <summary>
        /// Sends the request with a 15-second timeout and does not wait for the reply. Only
        /// exceptions raised while resolving the communicator or starting the send reach the catch
        /// blocks.
        /// </summary>
        private void SendReinstallRequest()
        {
            try
            {
                // Send message to VPN service.
                var communicator = this.Resolve<ICommunicator>();
                var task = communicator.Send<ReinstallRequestIpcMessage, ReinstallRequiredIpcStateMessage>(new ReinstallRequestIpcMessage(), System.Threading.CancellationToken.None, TimeSpan.FromSeconds(15));
                task.ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                this.Resolve<Log.ILogger>().Log(AlertLevels.Warning, $"SendReinstallRequest Timeout exception.");
            }
            catch (Exception e)
            {
                this.Resolve<Log.ILogger>().Log(AlertLevels.Warning, $"Unexpected error while requesting for reinstall: {e}");
            }
        }
    }
}
#nullable restore
