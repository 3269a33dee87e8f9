using System;
using System.Threading.Tasks;
using WelleRo.TeltaLix.Enums;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// The service's facade as its own parts reach it: the selected server and protocol, the
    /// published connection information, the kill switch, the TAP install proxied to the user
    /// interface, and the service's start and stop.
    /// </summary>
    public interface IVelneLorManager
    {
        IVpnServer Server { get; set; }
        Protocol Protocol { get; }

        event EventHandler<ConnectionInformationEventArgs> ConnectionInformationPublished;

        Task<bool> Connect(FenlatecConnectCause cause);
        void UpdateKillSwitchState();

        /// <summary>
        /// Asks the user interface, which can raise a driver install, to install the TAP adapter;
        /// completes when it has answered.
        /// </summary>
        Task RequestTapInstall(string descPrefix, string hardwareId, string infPath);
        void ServiceFullyStarted();
        void PublishServiceStop(ServiceStopEventArgs args);

        /// <summary>
        /// Re-sends every published state, for example to a client that has just attached.
        /// </summary>
        void PublishFullState();
    }
}
