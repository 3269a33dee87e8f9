/*
 * Persists the service's settings as a flat JSON object whose keys are the property names, found
 * by reflection over every public instance property with both a getter and a setter. The
 * constructor loads the file over the initialised defaults, one property at a time. Save rebuilds
 * the whole object from the current values and overwrites the file. Adding a read-write property
 * therefore makes it saved and loaded with no further code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Catel.IoC;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using Log;
using Newtonsoft.Json.Linq;
using WelleRo.TeltaLix;
using WelleRo.Utilities;

namespace QuaveVia.Properties
{
    /// <summary>
    /// The service's saved settings, one property for each saved service property (the names of
    /// CybeDex's ServiceProperties), kept in one JSON file: ServiceSettings.json in the common
    /// application data folder unless another file is given. The defaults are those of the user
    /// interface's settings, but alternate DNS is off until its addresses are given.
    /// </summary>
    public class ServiceSettings : IServiceSettings
    {
        private readonly object _lock = new object();
        private readonly string _filename;

        /// <summary>
        /// Resolves IInformation from the service locator, so that must be registered before this
        /// object is made.
        /// </summary>
        public ServiceSettings() : this(Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "ServiceSettings.json"))
        {
        }

        /// <summary>
        /// Reads the file when it exists; a value that cannot be read keeps its default.
        /// </summary>
        public ServiceSettings(string filename)
        {
            _filename = filename;
            // Property initialisers have already run before this body, so with no file, or with a
            // key missing from it, each setting keeps its declared default.
            if (!File.Exists(filename))
                return;

            // A file whose text is not a JSON object makes Parse throw out of the constructor;
            // only per-property conversion failures are caught below.
            var saved = JObject.Parse(File.ReadAllText(filename));
            foreach (var property in SettingProperties)
            {
                if (!saved.TryGetValue(property.Name, out var value))
                    continue;
                try
                {
                    // Example: {"KillSwitchEnabled": [1]} cannot convert an array to bool, so the
                    // catch logs a warning and KillSwitchEnabled stays false.
                    property.SetValue(this, value.ToObject(property.PropertyType));
                }
                catch (Exception e)
                {
                    // The logger is optional: when none resolves, the message is dropped.
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Keeping the default of setting {property.Name}: {e.Message}");
                }
            }
        }

        public bool VPNTest { get; set; }
        public string OverriddenAPIHostname { get; set; } = "";
        public bool AllowConnectToCritical { get; set; }
        public bool AlternateDnsEnabled { get; set; }
        public string AlternateDnsPrimary { get; set; } = "";
        public string AlternateDnsSecondary { get; set; } = "";
        public bool AnalyticsEnabled { get; set; } = true;
        public bool LooseUpdatesEnabled { get; set; }
        public bool ReconnectOnDisconnect { get; set; } = true;
        public bool PerAppManagementEnabled { get; set; }
        public PerAppBehavior PerAppInitialState { get; set; } = PerAppBehavior.All;
        public SerializableApplicationItemCollection ApplicationList { get; set; } = new SerializableApplicationItemCollection();
        public DateTime ApplicationListLastPopulated { get; set; } = DateTime.MinValue;
        public bool EnableConnectionLog { get; set; } = true;
        public bool ConnectOnLaunch { get; set; }
        public bool ConnectOnStartup { get; set; }
        public bool ConnectOnUnknownWifi { get; set; }
        public List<string> ConnectOnUnknownWifiIgnoreSsids { get; set; } = new List<string>();
        public bool SendCrashReports { get; set; } = true;
        public bool DnsLeakProtectionEnabled { get; set; } = true;
        public bool FastestServerSelected { get; set; } = true;
        public bool KillLanTrafficEnabled { get; set; }
        public bool KillSwitchEnabled { get; set; }
        public KillSwitchModeEnum KillSwitchMode { get; set; } = KillSwitchModeEnum.Always;
        public NotificationPreferenceEnum NotificationPreference { get; set; } = NotificationPreferenceEnum.Always;
        public OpenVpnPortsAndTransportProtocolConfigCollection OpenVpnPortsAndTransportProtocolConfigs { get; set; } = OpenVpnPortsAndTransportProtocolConfigCollection.GetDefault();
        public Protocol VpnProtocol { get; set; } = Protocol.NotSet;
        public VPNServer VpnServer { get; set; }
        public TapAdapterType SelectedTapAdapterType { get; set; } = TapAdapterType.VelneLorTAP;
        public bool QuickConnectEnabled { get; set; }
        public string Region { get; set; } = "";
        public string DismissedAlerts { get; set; } = "";
        public CultureInfo UiLanguage { get; set; } = CultureInfo.InstalledUICulture;
        public string DistributionIdentifier { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public DateTime SettingsStatusAnalyticsLastSent { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Writes every setting; one that cannot be written is left out of the file.
        /// </summary>
        public void Save()
        {
            var saved = new JObject();
            foreach (var property in SettingProperties)
            {
                try
                {
                    var value = property.GetValue(this);
                    // A null value is written as an explicit JSON null rather than left out of the
                    // file.
                    saved[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                }
                catch (Exception e)
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Not saving setting {property.Name}: {e.Message}");
                }
            }

            // Only the directory creation and the write are locked, which serialises concurrent
            // Saves on this instance; the values were read earlier, without the lock.
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filename));
                File.WriteAllText(_filename, saved.ToString());
            }
        }

        /// <summary>
        /// Recomputed on every access. GetType() means a derived class's read-write properties are
        /// included too. These names are the file's keys, so a renamed property no longer finds its
        /// saved value and keeps its default.
        /// </summary>
        private PropertyInfo[] SettingProperties => GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite).ToArray();
    }
}
