using System;
using System.Collections.Generic;
using WelleRo.Utilities;
using Log;
using ServiceManager.Interfaces;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Core.Upgrades
{
    /// <summary>
    /// Runs, once after an installation or upgrade (while the settings' PerformUpgrade is set),
    /// the upgrade steps that the settings ask for.
    /// </summary>
    public class UpgradeHandler
    {
        /// <summary>
        /// Each step that ran, by name, with its outcome; empty when no upgrade was pending.
        /// </summary>
        public Dictionary<string, string> Upgrade()
        {
            var results = new Dictionary<string, string>();
            var settings = this.ResolveOrDefault<IUiSettings>() as ISettings;
            if (settings == null || !settings.PerformUpgrade)
            {
                return results;
            }

            var logger = this.ResolveOrDefault<ILogger>();
            if (settings.CorrectServiceAutoStartIssues)
            {
                // The service must start with Windows, or the UI finds no service after a reboot.
                try
                {
                    var repair = this.Resolve<IServiceRepair>();
                    var isAutoStart = repair.IsSetToAutoStart() || repair.SetToAutoStart();
                    results[nameof(ISettings.CorrectServiceAutoStartIssues)] = isAutoStart.ToString();
                    settings.CorrectServiceAutoStartIssues = !isAutoStart;
                }
                catch (Exception e)
                {
                    logger?.Log(AlertLevels.Warn, $"Could not set the service to start automatically: {e}");
                    results[nameof(ISettings.CorrectServiceAutoStartIssues)] = false.ToString();
                }
            }

            settings.PerformUpgrade = false;
            settings.Save();
            logger?.Log(AlertLevels.Info, $"Upgrade steps run: {string.Join(", ", results)}");
            return results;
        }
    }
}
