/*
 * Drives the interface's update service end to end, from a rewritten release feed to the installer
 * that actually runs. Each test starts a backend, the service and the interface, then checks what
 * the update service reports and which installer ran. Start replaces every installer with a shell
 * script that appends its own file name to ran.txt. It also swaps the feed's SHA-256 hashes for
 * the scripts' hashes and creates the download paths in advance with their execute bit set. Ran
 * then polls ran.txt for the expected name. Dispose disposes the interface host if Start created
 * one, and the service directly otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Enums;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.Messages.Data;
using DrasaVo.Messages.Layers;
using DrasaVo.ViewModels;
using Tests.QuaveVia;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's update service on the started service and the backend stand-in's feed
    /// (releases 0.0.0, the version built here, and 1.0.0). The stand-in's installers are made
    /// scripts that write their name to a file; under Mono a file runs only with its execute bit,
    /// so the paths the service downloads them to are made executable first (a download keeps the
    /// file's mode).
    /// </summary>
    public class UpdatesTests : IDisposable
    {
        /// <summary>
        /// One service per test; its Folder holds ran.txt and the VelneLor/Updates download folder,
        /// and Start edits its Environment before the interface host is created.
        /// </summary>
        private readonly ServiceHost _service = new ServiceHost();
        /// <summary>
        /// Registered at construction so overlays shown while Start runs are already recorded;
        /// Dispose releases it first.
        /// </summary>
        private readonly RecordingOverlayLayer _overlays = RecordingOverlayLayer.Register();
        private readonly string _ran;
        /// <summary>
        /// _backend and _ui stay null until Start runs, which is why Dispose checks both.
        /// </summary>
        private BackendStandIn _backend;
        private UiHost _ui;

        public UpdatesTests()
        {
            // Each installer script appends one line holding its own file name, so runs of several
            // installers accumulate here.
            _ran = Path.Combine(_service.Folder, "ran.txt");
        }

        public void Dispose()
        {
            _overlays.Dispose();
            // The interface host is constructed on _service, so when Start has made one, only the
            // host is disposed.
            if (_ui != null)
                _ui.Dispose();
            else
                _service.Dispose();
            _backend?.Dispose();
        }

        [Fact]
        public async Task An_available_update_reaches_the_update_service_which_runs_its_installer()
        {
            var updates = await Start();

            // Nothing is awaited here; Ran polls the marker file until the 1.0.0 installer's
            // script has written its name.
            updates.InstallUpdate();

            await Ran("VelneLor-1.0.0-setup.exe");
            Assert.True(updates.IsOSSupported);
            Assert.False(updates.IsForceUpdateRequired);
        }

        [Fact]
        public async Task A_required_update_shows_its_screen_and_the_interface_refuses_to_connect()
        {
            // The wait for the ForceAppUpdateViewModel screen is set up before Start, so a screen
            // shown while the interface starts is not missed.
            var screen = UiHost.Next<DisplaySecondaryScreenMessage, IFenlatecViewModel>(screen => screen is ForceAppUpdateViewModel);
            // The feed's "0.0.0" release becomes "0.9.0"; with that feed the update service is
            // expected to demand a forced update.
            var updates = await Start(feed => feed.Replace("\"0.0.0\"", "\"0.9.0\""));
            await screen;
            Assert.True(updates.IsForceUpdateRequired);
            var connection = _ui.Resolve<IConnectionService>();

            // The service would not answer a connect: the interface's own check refuses it.
            Assert.False(await ServiceHost.Within(connection.TryConnect(FenlatecConnectCause.ServerSelector), "the refusal"));
            // The refused connect leaves the state at Disconnected rather than moving it to
            // Connecting.
            Assert.Equal(ConnectionStatus.Disconnected, connection.ConnectionState.Status);
        }

        [Fact]
        public async Task An_update_for_other_systems_only_warns_that_this_one_is_not_supported()
        {
            // Subscribed before Start because the unsupported-system warning appears while the
            // interface starts.
            var warning = _overlays.Shown(Overlays.ConfirmationModal);

            // Removing "Unix" from the feed's list of systems leaves only Win32NT; available:
            // false keeps Start from waiting for an update announcement.
            var updates = await Start(feed => feed.Replace("\"Win32NT\", \"Unix\"", "\"Win32NT\""), available: false);

            var modal = (ConfirmationModalViewModel)await warning;
            Assert.Equal(Resources.UnsupportedOSWarningHeader, modal.HeadingText);
            Assert.False(updates.IsOSSupported);
            Assert.False(updates.IsUpdateAvailable);
            modal.Confirmed = true;
            _overlays.Close(Overlays.ConfirmationModal);
        }

        [Fact]
        public async Task A_missing_TAP_adapter_offers_a_reinstall_which_runs_the_installer_of_the_running_version()
        {
            await Start();
            // Subscribed after Start, so only a prompt caused by the failure message below ends
            // this wait.
            var prompt = _overlays.Shown(Overlays.ConfirmationModal);

            // A connection failure carrying the TAP-adapter-not-found error code, while
            // Connecting, is what brings up the reinstall prompt.
            ConnectionFailedMessage.SendWith(new ConnectionFailedData(new ConnectionError((int)OpenVpnErrorCode.TapAdapterNotFound, null, ConnectionStatus.Connecting), 1));
            ((ConfirmationModalViewModel)await prompt).Confirmed = true;
            _overlays.Close(Overlays.ConfirmationModal);

            // The reinstall runs the running version's installer, 0.0.0, not the newer 1.0.0 one.
            await Ran("VelneLor-0.0.0-setup.exe");
        }

        /// <summary>
        /// Starts the backend stand-in (its feed edited), the service and the interface, and waits
        /// until the update that the service announces is available in the update service.
        /// </summary>
        private async Task<IUpdateService> Start(Func<string, string> editFeed = null, bool available = true)
        {
            // The callback edits the backend's data folder: it rewrites the release feed and every
            // file under downloads.
            _backend = new BackendStandIn(data =>
            {
                var feed = Path.Combine(data, "releases.json");
                var json = File.ReadAllText(feed);
                foreach (var installer in Directory.GetFiles(Path.Combine(data, "downloads")))
                {
                    // The old hash is taken before the file is overwritten so the feed's entry for
                    // it can be found; otherwise the feed would list a hash for bytes that no
                    // longer exist.
                    var old = Hash(File.ReadAllBytes(installer));
                    // For VelneLor-1.0.0-setup.exe, the script appends the line
                    // VelneLor-1.0.0-setup.exe to _ran.
                    File.WriteAllText(installer, $"#!/bin/sh\necho {Path.GetFileName(installer)} >> \"{_ran}\"\n");
                    json = json.Replace(old, Hash(File.ReadAllBytes(installer)));
                    // The matching download path in the service folder is created empty now, so
                    // chmod has a file to mark executable before any download.
                    var download = Path.Combine(_service.Folder, "VelneLor", "Updates", Path.GetFileName(installer));
                    Directory.CreateDirectory(Path.GetDirectoryName(download));
                    File.WriteAllText(download, "");
                    _service.Run("chmod", $"+x \"{download}\"");
                }
                // editFeed runs last, on the feed whose hashes are already replaced; when it is
                // null the feed is written as rewritten.
                File.WriteAllText(feed, editFeed?.Invoke(json) ?? json);
            });
            // Set before UiHost is created and started, so the service process gets the backend's
            // address.
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _ui = new UiHost(_service);
            await _ui.Start("--test");
            var updates = _ui.Resolve<IUpdateService>();
            var announced = new TaskCompletionSource<bool>();
            // Any property change counts as the announcement; TrySetResult ignores every later
            // change.
            updates.PropertyChanged += (sender, args) => announced.TrySetResult(true);
            // The handler is attached before this check, so an update announced between the two
            // still completes the wait; if an update is already available, Start does not wait.
            if (available && !updates.IsUpdateAvailable)
                await ServiceHost.Within(announced.Task, "update");
            return updates;
        }

        private async Task Ran(string installer)
        {
            // Polls every 100 ms until a whole line of the file equals the installer name, failing
            // with a message once ServiceHost.Timeout has passed.
            var deadline = DateTime.UtcNow + ServiceHost.Timeout;
            while (!(File.Exists(_ran) && File.ReadAllLines(_ran).Contains(installer)))
            {
                Assert.True(DateTime.UtcNow < deadline, $"{installer} did not run in {ServiceHost.Timeout}.");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte; Start's Replace only finds feed hashes written
        /// in this same form.
        /// </summary>
        private static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }
    }
}
