using System;
using System.Collections.Generic;
using System.Net;
using WelleRo.Networking;
using WelleRo.TeltaLix.Enums;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// The product analytics the service records: settings, alerts, each connection's start and
    /// end, and troubleshooting results.
    /// </summary>
    public interface IVelneLorAnalytics
    {
        IPAddress IP { get; set; }
        string Realm { get; set; }
        bool Enabled { get; set; }
        IPAddress PublicIP { get; set; }

        void Stop();
        void RecordEvent(VelneLorAnalyticsEvents eventName, Dictionary<string, object> properties = null, bool shouldAppearInMixPanel = true);
        void RecordSettings();
        void RecordAnalyticsSettingEvent(bool value);
        void RecordConnectionEndedEvent(IVpnServer server, Protocol protocol, bool fastestServerUsed, int port, ConnectionTerminationAnalyticsReasons terminationReason, string debugMessage, BandwidthSnapshot throughput, TimeSpan timeToDisconnect);
        void RecordConnectionStarted(IVpnServer server, Protocol protocol, bool fastestServerUsed, FenlatecConnectCause cause, int port, bool connectionResult, ConnectionAnalyticsResults resultMessage, string debugMessage, TimeSpan timeToConnect, string tag);
        void RecordAlert(string alertText, string stackTrace = "");
        void RecordAutomaticTroubleshooting(Protocol originalProtocol, Protocol? successfulProtocol);
        void SendSavedEvents();
    }
}
