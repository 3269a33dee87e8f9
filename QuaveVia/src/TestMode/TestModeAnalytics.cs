/*
 * Satisfies the IVelneLorAnalytics contract with a recorder that records nothing. Every Record
 * method, Stop and SendSavedEvents return at once without using their arguments, so test-mode code
 * can call analytics freely while no event is stored or sent. IP, Realm, Enabled and PublicIP are
 * plain auto-properties that keep whatever value a caller assigns.
 */
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.Enums;
using WelleRo.Networking;
using CybeDex.Enums;
using CybeDex.Interfaces;
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaveVia.TestMode
{
    class TestModeAnalytics : IVelneLorAnalytics
    {
        public IPAddress IP { get; set; }
        public string Realm { get; set; }
        public bool Enabled { get; set; }

        public void Stop()
        {
            
        }

        public void RecordEvent(VelneLorAnalyticsEvents eventName, Dictionary<string, object> properties = null, bool shouldAppearInMixPanel = true)
        {
            
        }

        public void RecordSettings()
        {
            
        }

        public void RecordAnalyticsSettingEvent(bool value)
        {
            
        }

        public IPAddress PublicIP { get; set; }

        /// <summary>
        /// The connection-end details, including throughput and time to disconnect, are dropped
        /// here, so these calls have no side effects in test mode.
        /// </summary>
        public void RecordConnectionEndedEvent(IVpnServer server, Protocol protocol, bool fastestServerUsed, int port, ConnectionTerminationAnalyticsReasons terminationReason, string debugMessage, BandwidthSnapshot throughput, TimeSpan timeToDisconnect)
        {
            
        }

        public void RecordConnectionStarted(IVpnServer server, Protocol protocol, bool fastestServerUsed, FenlatecConnectCause cause, int port, bool connectionResult, ConnectionAnalyticsResults resultMessage, string debugMessage, TimeSpan timeToConnect, string tag)
        {
            
        }

        public void RecordAlert(string alertText, string stackTrace = "")
        {
            
        }

        public void RecordAutomaticTroubleshooting(Protocol originalProtocol, Protocol? successfulProtocol)
        {
            
        }

        /// <summary>
        /// Since nothing is recorded, there is no saved queue to flush.
        /// </summary>
        public void SendSavedEvents()
        {
            
        }
    }
}
