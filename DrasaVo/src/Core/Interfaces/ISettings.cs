/*
 * Declares the settings contract: read-write properties for upgrade flags, favorites, locale,
 * startup window position and server sort, plus save, reset and upgrade operations.
 */
namespace DrasaVo.Core.Interfaces
{
    #region ISettings

    public interface ISettings
    {
        bool CallUpgrade          { get; set; }
        string Favorites          { get; set; }
        System.Globalization.CultureInfo Locale   { get; set; }
        bool PerformUpgrade               { get; set; }
        System.Drawing.Point MainWindowStartupLocation      { get; set; }
        bool CorrectServiceAutoStartIssues { get; set; }
        DrasaVo.Enums.Servers.ServerSort ServerScreenSort { get; set; }

        /// <summary>
        /// The interface fixes only these signatures; how and where values are stored is left to
        /// each implementing class.
        /// </summary>
        void Save();
        void Reset();
        void Upgrade();
    }

    #endregion
}
