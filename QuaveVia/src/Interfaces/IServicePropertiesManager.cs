using System.ComponentModel;
using CybeDex;
using CybeDex.Enums;

namespace QuaveVia.Interfaces
{
    /// <summary>
    /// The service's properties by name (the names of CybeDex's ServiceProperties): the saved
    /// settings and the values of the running service. PropertyChanged names each property whose
    /// value changes.
    /// </summary>
    public interface IServicePropertiesManager : INotifyPropertyChanged
    {
        object GetProperty(string name);
        void SetProperty(string name, object value);

        /// <summary>
        /// The saved port and transport choice for the protocol with the account's realm, or null
        /// when none is kept for it.
        /// </summary>
        VpnConnectionConfig GetConfig(Protocol protocol, string fqdn);

        /// <summary>
        /// Raises PropertyChanged for every property, so each is published again.
        /// </summary>
        void PublishAllServiceProperties();
    }
}
