using System;
using System.Net;
using WelleRo.Networking;
using WelleRo.TeltaLix.Enums;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// The service's analytics as the connectors and the service call it: alerts, settings, the
    /// start and end of a connection and the result of troubleshooting.
    /// </summary>
    public interface IVelneLorAnalytics
    {
        IPAddress PublicIP { get; set; }

        void RecordSettings();

        void RecordAlert(string alertText, string stackTrace = "");

        void RecordConnectionEndedEvent(IVpnServer server, Protocol protocol, bool fastestServerUsed, int port, ConnectionTerminationAnalyticsReasons terminationReason, string debugMessage, BandwidthSnapshot throughput, TimeSpan timeToDisconnect);

        void RecordConnectionStarted(IVpnServer server, Protocol protocol, bool fastestServerUsed, FenlatecConnectCause cause, int port, bool connectionResult, ConnectionAnalyticsResults resultMessage, string debugMessage, TimeSpan timeToConnect, string tag);

        void RecordAutomaticTroubleshooting(Protocol originalProtocol, Protocol? successfulProtocol);
    }
}
