using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.Enums;
using WelleRo.TeltaLix.WebAPIs.UpdateAPI;
using WelleRo.Utilities;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Reads the release feed of the updates API ({"Releases":[...]}, the releases still
    /// supported), downloads the newest release of the channel the user follows (beta releases
    /// only with LooseUpdatesEnabled) into the Updates folder of the common application data
    /// folder, and announces it; an update is required when the feed lists no release at or
    /// below the running version. Downloads the running version's own installer for a reinstall.
    /// </summary>
    public class UpdatesManager : IUpdatesManager, IReinstallHelper
    {
        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;
        public event EventHandler<string> InstallerDownloaded;

        public UpdateAvailableEventArgs UpdateAvailableInfo { get; private set; }

        private ILogger Logger => this.Resolve<ILogger>();

        private static Version RunningVersion => new Version(ServiceLocator.Default.ResolveType<IInformation>().ApplicationVersion.ToString());

        /// <summary>
        /// Checks in the background; a failed check is logged and changes nothing.
        /// </summary>
        public void Check()
        {
            Task.Run(async () =>
            {
                var releases = await GetReleases().ConfigureAwait(false);
                var newest = await GetAvailableUpdateSpec(releases).ConfigureAwait(false);
                if (newest == null)
                    return;

                var isOSSupported = newest.Platforms == null || newest.Platforms.Count == 0 || newest.Platforms.Contains(Environment.OSVersion.Platform.ToString());
                var info = new UpdateAvailableEventArgs(newest.Version.ToString(), null)
                {
                    UpdateReleaseMode = newest.ReleaseMode,
                    IsForceUpdateRequired = releases.All(release => release.Version > RunningVersion),
                    IsOSSupported = isOSSupported,
                    AvailableRelease = isOSSupported ? await DownloadUpdate(new SerializableReleaseSpec(newest)).ConfigureAwait(false) : null
                };
                info.UpgradePath = info.AvailableRelease?.LocalFilePath;
                UpdateAvailableInfo = info;
                UpdateAvailable?.Invoke(this, info);
            }).LogTaskFault(Logger, "Update check");
        }

        /// <summary>
        /// The newest release of the feed when it is newer than the running version, else null.
        /// </summary>
        public async Task<ReleaseSpec> GetAvailableUpdateSpec(IList<ReleaseSpec> releases = null)
        {
            releases = releases ?? await GetReleases().ConfigureAwait(false);
            var newest = releases.OrderByDescending(release => release.Version).FirstOrDefault();
            return newest != null && newest.Version > RunningVersion ? newest : null;
        }

        /// <summary>
        /// Downloads the release's installer into the Updates folder and checks it against the
        /// release's hash (SHA-256, hex) when it has one; a file that does not match is deleted
        /// and the download fails.
        /// </summary>
        public async Task<SerializableReleaseSpec> DownloadUpdate(SerializableReleaseSpec release)
        {
            var folder = Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Updates");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(release.UpgradeUrl.LocalPath));

            Logger.Log(AlertLevels.Info, $"Downloading release {release.Version} from {release.UpgradeUrl} to {path}");
            using (var client = new WelleRo.Networking.WebClient())
            {
                await client.DownloadFileTaskAsync(release.UpgradeUrl, path).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(release.UpgradeHash))
            {
                string hash;
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(path))
                {
                    hash = string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2")));
                }

                if (!string.Equals(hash, release.UpgradeHash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                    throw new InvalidDataException($"The download of release {release.Version} has the hash {hash}, not {release.UpgradeHash}");
                }
            }

            release.LocalFilePath = path;
            release.Available = true;
            return release;
        }

        /// <summary>
        /// Downloads the feed's release of the running version in the background; a failure is
        /// logged.
        /// </summary>
        public void DownloadCurrentVersionForReinstall()
        {
            Task.Run(async () =>
            {
                var current = (await GetReleases().ConfigureAwait(false)).FirstOrDefault(release => release.Version == RunningVersion)
                    ?? throw new InvalidOperationException($"The release feed lists no release {RunningVersion}");
                var downloaded = await DownloadUpdate(new SerializableReleaseSpec(current)).ConfigureAwait(false);
                InstallerDownloaded?.Invoke(this, downloaded.LocalFilePath);
            }).LogTaskFault(Logger, "Reinstall download");
        }

        /// <summary>
        /// The feed's releases of the channel the user follows; throws for a feed that does not
        /// match its schema.
        /// </summary>
        private async Task<IList<ReleaseSpec>> GetReleases()
        {
            var json = await this.Resolve<IServiceApiCaller>().CallUpdatesApi().ConfigureAwait(false);
            if (!JObject.Parse(json).IsValid(WebUpdateObject.WebUpdateObjectSchema))
                throw new ReleaseSpecSerializationException("The release feed does not match its schema");

            var beta = (bool)this.Resolve<IServicePropertiesManager>().GetProperty(ServiceProperties.LOOSE_UPDATES_ENABLED);
            return JsonConvert.DeserializeObject<WebUpdateObject>(json, new VersionConverter()).Releases
                .Where(release => release.ReleaseMode == ReleaseMode.Release || beta)
                .ToList();
        }
    }
}
