using System.Configuration;

namespace WelleRo.Settings.Interfaces
{
    /// <summary>
    /// A program's stored settings, as <see cref="ApplicationSettingsBase"/> keeps them.
    /// </summary>
    public interface ISettings
    {
        event SettingChangingEventHandler SettingChanging;

        event SettingsLoadedEventHandler SettingsLoaded;

        event SettingsSavingEventHandler SettingsSaving;

        /// <summary>
        /// The value that the program's previous version stored.
        /// </summary>
        object GetPreviousVersion(string propertyName);

        void Initialize(SettingsContext context, SettingsPropertyCollection properties, SettingsProviderCollection providers);

        void Reload();

        void Reset();
    }
}
