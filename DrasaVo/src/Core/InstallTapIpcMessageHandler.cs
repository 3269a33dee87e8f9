/*
 * Answers requests, arriving over the communicator, to install the TAP adapter. The constructor
 * registers the handler. For each request, the handler builds an interface manager from the
 * request's description prefix, hardware id and INF path, and runs the devcon install with no
 * timeout or cancellation. A false result is logged and shows a topmost message box asking to
 * reboot and retry. Exceptions are logged rather than rethrown, and the original message is then
 * sent back with the request's tag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using JaltaVan.Channels;
using JaltaVan.Messaging;
using WelleRo.Utilities;
using CybeDex;
using Log;
using static System.Threading.Timeout;
using IPC.Messages.InstallDriver;
using DrasaVo.Localization;

namespace DrasaVo.Core
{
    /// <summary>
    /// Encapsulates logic to receive a request to install the Tap adapter
    /// and relay back whether it succeeded or not.
    /// </summary>
    public class InstallTapIpcMessageHandler
    {
        /// <summary>
        /// Assume that each communicator manages its own registration and cleanup.
        /// </summary>
        public InstallTapIpcMessageHandler()
        {
            var communicator = this.Resolve<ICommunicator>();
            communicator.Register<RequestInstallTapIpcMessage>((msg, tag) => OnRequestInstallTapIpcMessage(msg, tag), null);
        }

        /// <summary>
        /// Main handler for RequestInstalTapIpcMessage type.
        /// </summary>
        private async Task OnRequestInstallTapIpcMessage(RequestInstallTapIpcMessage msg, Tag tag)
        {
            try
            {
                var installManager = new OpenVPNInterfaceManager(msg.TapDescriptionPrefix, msg.TapHardwareId, msg.TapInfPath);
                this.Resolve<ILogger>().Log(AlertLevels.Information,
                    "OnRequestInstallTapIpcMessage calling RunDevconInstallForTap description: " + msg.TapDescriptionPrefix + ", hardwareID: " + msg.TapHardwareId + ".");

                // Failure is signalled by a false result here; thrown exceptions go to the catch
                // below and show no message box.
                if (!await installManager.RunDevconInstallForTap(default(System.Threading.CancellationToken), InfiniteTimeSpan).ConfigureAwait(false))
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Error,
                        "OnRequestInstallTapIpcMessage TAP device failed to install, showing restart message box.");
                    NativeMethods.ShowTopMostMessageBox($"{Resources.OpenVpnErrorTapAdapter} {Resources.RebootAndRetryConnection}",
                                                        Resources.ApplicationName, // caption
                                                        MessageBoxButton.OK,
                                                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Error,
                    $"Error while trying to install tap adapter from UI: {ex}");
            }
            finally
            {
                // Sending from the finally block means a reply goes out after success, failure or
                // an exception. The tag pairs the reply with the request, and the send is given a
                // 15-second timeout.
                await this.Resolve<ICommunicator>().Send(
                    msg,
                    token: default(System.Threading.CancellationToken),
                    timeout: TimeSpan.FromSeconds(15),
                    tag: tag).ConfigureAwait(false);
            }
        }
    }
}
