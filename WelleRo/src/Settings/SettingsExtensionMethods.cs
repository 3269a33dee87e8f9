using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Log;
using WelleRo.Settings.Interfaces;

namespace WelleRo.Settings
{
    /// <summary>
    /// The user's settings file of a program version lies in a folder named after that version,
    /// beside the folders of the versions before it.
    /// </summary>
    public static class SettingsExtensionMethods
    {
        /// <summary>
        /// Carries the previous version's settings over when this version has no settings file
        /// yet, whatever the settings' own upgrade flag says.
        /// </summary>
        public static Task ForcefullyUpgradeSettingsIfNeeded(this ISettings settings, ILogger logger)
        {
            return Task.Run(() =>
            {
                if (File.Exists(GetUserConfigPath()) || !(settings is ApplicationSettingsBase applicationSettings))
                {
                    return;
                }

                logger.Log(AlertLevels.Info, "No settings of this version yet; carrying over the previous version's settings");
                applicationSettings.Upgrade();
                applicationSettings.Save();
            });
        }

        /// <summary>
        /// Deletes the settings folders of other versions; only folders named as versions go.
        /// </summary>
        public static void DeleteOldFiles(ILogger logger)
        {
            var versionFolder = new FileInfo(GetUserConfigPath()).Directory;
            if (versionFolder?.Parent == null || !versionFolder.Parent.Exists)
            {
                return;
            }

            foreach (var folder in versionFolder.Parent.GetDirectories())
            {
                if (folder.Name != versionFolder.Name && Version.TryParse(folder.Name, out _))
                {
                    logger.Log(AlertLevels.Info, $"Deleting the settings of version {folder.Name}");
                    folder.Delete(recursive: true);
                }
            }
        }

        private static string GetUserConfigPath()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
        }
    }
}
