/*
 * Tracks update state pushed over IPC and starts installer executables on request.
 * OnUpdateAvailableIpcMessage stores the latest upgrade info and sets the update flags. While no
 * VPN connection is active, it also shows either a blocking force-update modal or an
 * unsupported-OS warning. InstallUpdate later runs the installer file named in that stored info. A
 * separate IPC message asks for the current version to be reinstalled from a given installer path.
 * Installer launch errors are logged rather than thrown.
 */
using Catel.Data;
using Catel.IoC;
using Catel.Messaging;
using JaltaVan.Channels;
using WelleRo.TeltaLix.WebAPIs.UpdateAPI;
using WelleRo.Utilities;
using IPC.Messages.Updates;
using IPC.Messages;
using Log;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.IO;
using System.Threading.Tasks;
using CybeDex;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Utilities;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.ViewModels;

namespace DrasaVo.Core.Services
{
    /// <inheritdoc cref="IUpdateService"/>
    internal class UpdateService: ModelBase, IUpdateService
    {
        /// <summary>
        /// Holds the latest upgrade info from IPC, which InstallUpdate reads. Each new message
        /// overwrites it, even with null.
        /// </summary>
        private UpdateAvailableEventArgs _updateAvailableEventArgs;

        /// <summary>
        /// Resolved from the default service locator on every access.
        /// </summary>
        private ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();

        /// <nodoc />
        public UpdateService()
        {
            _updateAvailableEventArgs = null;
            // Register for an UpdateAvailable IPC message
            this.Resolve<ICommunicator>().Register<UpdateAvailableIpcStateMessage>(OnUpdateAvailableIpcMessage);
            this.Resolve<ICommunicator>().Register<ReinstallRequiredIpcStateMessage>(OnReinstallResponseIpcMessage);
        }

        /// <summary>
        /// Registered as a Catel property, so setting it raises change notifications.
        /// IsForceUpdateRequired and IsOSSupported are plain auto-properties without them.
        /// </summary>
        public static readonly PropertyData IsUpdateAvailableProperty = RegisterProperty<bool>(nameof(IsUpdateAvailable), typeof(bool));
        /// <inheritdoc />
        public bool IsUpdateAvailable
        {
            get { return GetValue<bool>(IsUpdateAvailableProperty); }
            private set { SetValue(IsUpdateAvailableProperty, value); }
        }

        /// <inheritdoc />
        public bool IsForceUpdateRequired { get; set; }

        /// <inheritdoc />
        public bool IsOSSupported { get; set; }

        /// <inheritdoc />
        public void InstallUpdate()
        {
            try
            {
                // Runs the installer only when a release has a non-empty local path that exists on
                // disk. Otherwise the call does nothing.
                if (_updateAvailableEventArgs?.AvailableRelease != null &&
                    !string.IsNullOrEmpty(_updateAvailableEventArgs.AvailableRelease.LocalFilePath) &&
                    File.Exists(_updateAvailableEventArgs.AvailableRelease?.LocalFilePath))
                {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                    Logger.Log(
                        AlertLevels.Info,
                        $"UpdateService:InstallUpdate Running installer at '{_updateAvailableEventArgs.AvailableRelease?.LocalFilePath}'");
                    Process.Start(_updateAvailableEventArgs.AvailableRelease?.LocalFilePath);
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                }
            }
            catch (Win32Exception e)
            {
                // A Win32Exception from starting the process is logged as a warning with its
                // native error code; anything else is logged as an error.
                Logger.Log(AlertLevels.Warning,
                    $"InstallUpdate Error while trying to update VelneLor: {e.Message} ({e.NativeErrorCode})");
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error,
                    $"InstallUpdate Unexpected error while trying to update VelneLor: {e}");
            }
        }

        private void OnUpdateAvailableIpcMessage(UpdateAvailableIpcStateMessage msg)
        {
            _updateAvailableEventArgs = msg.UpgradeInfo;
            
            // A null payload leaves the existing flags unchanged, although the stored args have
            // already been cleared.
            if (_updateAvailableEventArgs is null)
            {
                return;
            }

            IsUpdateAvailable = _updateAvailableEventArgs.AvailableRelease is not null;
            IsForceUpdateRequired = _updateAvailableEventArgs.IsForceUpdateRequired;
            IsOSSupported = _updateAvailableEventArgs.IsOSSupported;

            var connectionService = this.ResolveOrDefault<IConnectionService>();
            // Any status other than Disconnected counts as connected, and a missing connection
            // service counts as disconnected.
            bool isVpnConnected = connectionService is not null && connectionService.ConnectionState.Status != CybeDex.Enums.ConnectionStatus.Disconnected;

            // Force-Update VelneLor modal has higher priority. Check for Force-Update first.
            if (IsForceUpdateRequired && IsOSSupported && !isVpnConnected)
            {
                // If the update is *required*, use the Modal-Overlay to block the 
                // user from interacting with the UI until they've dismissed the 
                // confirmation-dialog.
                this.Resolve<IModalOverlayHelper>().ShowForceAppUpdateModal();
                // Returning here means the unsupported-OS warning is never shown alongside the
                // force-update modal.
                return;
            }            
            
            // Website flow to stay updated. Show Toast-Notification if OS is not supported and Force-Update is not required.
            if (!IsOSSupported && !isVpnConnected)
            {
                // Only reached when the OS is unsupported, so the logged text reads as not
                // supported.
                Logger.Log(
                    AlertLevels.Info,
                    $"UI UpdateAvailableIpcMessage Received: Current OS version is: {(msg.UpgradeInfo.IsOSSupported ? "" : "not")} supported");
                // While a VPN connection is active neither prompt appears for this message, and
                // nothing here queues it for later.
                ShowOSNotSupportedWarning();
            }
        }

        private void OnReinstallResponseIpcMessage(ReinstallRequiredIpcStateMessage msg)
        {
            if (msg is null)
            {
                // A null message is logged and ignored. Path checks happen in
                // ReinstallCurrentVersion.
                Logger.Log(AlertLevels.Error, "OnReinstallResponseIpcMessage received null as installer path.");
                return;
            }

            ReinstallCurrentVersion(msg.InstallerPath);
        }

        private void ReinstallCurrentVersion(string installerPath)
        {
            try
            {
                // An empty path or a file that does not exist is skipped without logging.
                if (!string.IsNullOrEmpty(installerPath) && File.Exists(installerPath))
                {
                    Logger.Log(
                        AlertLevels.Info,
                        $"UpdateService:ReinstallCurrentVersion Running installer at '{installerPath}'");
                    Process.Start(installerPath);
                }
            }
            catch (Win32Exception e)
            {
                Logger.Log(AlertLevels.Warning,
                    $"ReinstallCurrentVersion Error while trying to reinstall VelneLor: {e.Message} ({e.NativeErrorCode})");
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error,
                    $"ReinstallCurrentVersion Unexpected error while trying to update VelneLor: {e}");
            }
        }
        /// <inheritdoc />
        Task IInitializable.Initialize()
        {
            // No asynchronous setup is needed, so an already-completed task is returned.
            return Task.FromResult<object>(null);
        }

        private void ShowOSNotSupportedWarning()
        {
            try
            {
                var ui = this.Resolve<IUiHelper>();
                var urls = this.Resolve<IUrls>();
                // The modal work runs through the UI helper's dispatcher. The task from
                // DispatchAsync is not awaited, so this try covers only resolving the helpers and
                // queuing the call.
                ui.DispatchAsync(async () =>
                {
                    var unsupportedOsModalViewModel = new ConfirmationModalViewModel
                    {
                        HeadingText = Resources.UnsupportedOSWarningHeader,
                        MessageText = Resources.UnsupportedOSWarningMessage,
                        ConfirmButtonLabel = Resources.OK,
                        CancelButtonLabel = Resources.UnsupportedOSWarningViewSupportedVersions
                    };

                    // The link helper is started and reset before the modal opens. Through using,
                    // it is disposed once the lambda finishes, after the modal closes.
                    using var refresher = new AutoRefreshingPreAuthedLink(urls.ViewSupportedOSVersionsLink, null, null);
                    refresher.Start();
                    refresher.Reset();

                    Logger.Log(AlertLevels.Info, $"UpdateService::ShowOSNotSupportedWarning: Showing unsupported OS version modal.");
                    // Show confirmation modal
                    var overlays = this.Resolve<IOverlayLayer>();
                    await overlays.Show(Interfaces.Overlays.ConfirmationModal, unsupportedOsModalViewModel);
                    // Waiting for the close ensures Confirmed is read only after the user has
                    // chosen.
                    await overlays.WaitForClose(Interfaces.Overlays.ConfirmationModal);
                    // Any outcome other than confirmation opens the link, including the button
                    // labelled to view supported versions.
                    if (!unsupportedOsModalViewModel.Confirmed)
                    {
                        urls.TryOpenLink(refresher.Link);
                    }
                });
                
            }
            catch (Exception ex)
            {
                // Failures caught here are logged only at Trace level, with just the message text.
                Logger.Log(AlertLevels.Trace, $"UpdateService::ShowOSNotSupportedWarning threw an exception: {ex.Message}");
            }
        }
    }
}
