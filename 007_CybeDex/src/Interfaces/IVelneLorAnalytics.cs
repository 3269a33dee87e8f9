using System;
using System.Net;
using WelleRo.Networking;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// The service's analytics as the connectors and the service call it: alerts, settings and the
    /// end of a connection.
    /// </summary>
    public interface IVelneLorAnalytics
    {
        IPAddress PublicIP { get; set; }

        void RecordSettings();

        void RecordAlert(string alertText, string stackTrace = "");

        void RecordConnectionEndedEvent(IVpnServer server, Protocol protocol, bool fastestServerUsed, int port, ConnectionTerminationAnalyticsReasons terminationReason, string debugMessage, BandwidthSnapshot throughput, TimeSpan timeToDisconnect);
    }
}
