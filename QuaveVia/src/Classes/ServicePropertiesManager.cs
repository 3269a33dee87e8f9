using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using CybeDex;
using CybeDex.Enums;
using WelleRo.Utilities;
using QuaveVia.Interfaces;
using QuaveVia.Properties;

namespace QuaveVia.Classes
{
    /// <summary>
    /// The service's properties: each saved setting of IServiceSettings under its own name (saved
    /// on every change), and the values of the running service (IsServiceFullyStarted, LocalIP),
    /// which are not saved.
    /// </summary>
    public class ServicePropertiesManager : IServicePropertiesManager
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, object> _runtimeProperties = new Dictionary<string, object>
        {
            { ServiceProperties.IS_SERVICE_FULLY_STARTED, false },
            { ServiceProperties.LOCAL_IP_ADDRESS, "" }
        };

        public event PropertyChangedEventHandler PropertyChanged;

        private IServiceSettings Settings => this.Resolve<IServiceSettings>();

        /// <summary>
        /// Throws for a name that is no property.
        /// </summary>
        public object GetProperty(string name)
        {
            lock (_lock)
            {
                return _runtimeProperties.TryGetValue(name, out var value) ? value : Setting(name).GetValue(Settings);
            }
        }

        /// <summary>
        /// Raises PropertyChanged when the value changes, or when the same object is set again
        /// (it may have been changed in place). Throws for a name that is no property or a value
        /// of another type.
        /// </summary>
        public void SetProperty(string name, object value)
        {
            lock (_lock)
            {
                var oldValue = GetProperty(name);
                if (!ReferenceEquals(oldValue, value) && Equals(oldValue, value))
                    return;

                if (_runtimeProperties.ContainsKey(name))
                {
                    _runtimeProperties[name] = value;
                }
                else
                {
                    Setting(name).SetValue(Settings, value);
                    Settings.Save();
                }
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public VpnConnectionConfig GetConfig(Protocol protocol, string fqdn)
        {
            var configs = (OpenVpnPortsAndTransportProtocolConfigCollection)GetProperty(ServiceProperties.OPEN_VPN_PORTS_TRANSPORT_PROTOCOL_CONFIGS);
            if (configs == null || !configs.TryGetValue(protocol, out var config))
                return null;

            // A port the connector moves on to is kept for the next connection.
            config.SetSaveDelegate(_ => Settings.Save());
            return new VpnConnectionConfig
            {
                PortsAndTransportProtocolConfig = config,
                Realm = this.ResolveOrDefault<IAuthManager>()?.AccountSettingsBag?.Realm
            };
        }

        public void PublishAllServiceProperties()
        {
            var names = _runtimeProperties.Keys.Concat(Settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.CanWrite).Select(property => property.Name)).ToList();
            foreach (var name in names)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private PropertyInfo Setting(string name)
        {
            var property = Settings.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                throw new ArgumentException($"No service property is named {name}.", nameof(name));
            return property;
        }
    }
}
