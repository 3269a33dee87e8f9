/*
 * Completes the generated settings class by implementing ISettings explicitly. Each event and
 * method forwards to the ApplicationSettingsBase member of the same name, so callers using the
 * interface share the store, change events and load/save behaviour of callers using the class.
 */
using System.Configuration;
using WelleRo.Settings.Interfaces;

namespace DrasaVo.Properties
{
    internal sealed partial class Settings
    {
        event SettingChangingEventHandler ISettings.SettingChanging
        {
            add => SettingChanging += value;
            remove => SettingChanging -= value;
        }

        event SettingsLoadedEventHandler ISettings.SettingsLoaded
        {
            add => SettingsLoaded += value;
            remove => SettingsLoaded -= value;
        }

        event SettingsSavingEventHandler ISettings.SettingsSaving
        {
            add => SettingsSaving += value;
            remove => SettingsSaving -= value;
        }

        /// <summary>
        /// Returns the value the settings provider holds for this property from the previous
        /// application version.
        /// </summary>
        object ISettings.GetPreviousVersion(string propertyName)
        {
            return GetPreviousVersion(propertyName);
        }

        void ISettings.Initialize(SettingsContext context, SettingsPropertyCollection properties, SettingsProviderCollection providers)
        {
            Initialize(context, properties, providers);
        }

        void ISettings.Reload()
        {
            Reload();
        }

        void ISettings.Reset()
        {
            Reset();
        }
    }
}
