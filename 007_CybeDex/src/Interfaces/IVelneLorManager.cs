using System;
using System.ComponentModel;
using System.Net;
using WelleRo.TeltaLix.Enums;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// Facade the service exposes to the user interface: counters, current connection details and
    /// published events.
    /// </summary>
    public interface IVelneLorManager
    {
        /// <summary>
        /// Counters for connection attempts, failures, successes and disconnects, kept separately
        /// so each can be reported on its own.
        /// </summary>
        int ConnectionAttempts { get; }
        int ConnectionFails { get; }
        int ConnectionSuccesses { get; }
        int Disconnects { get; }
        IPAddress PublicIP { get; }
        ConnectionError ConnectionError { get; }
        IVPNServer Server { get; }
        Protocol Protocol { get; }

        /// <summary>
        /// ConnectionErrorEvent and ConnectionErrorPublishEvent share one argument type;
        /// subscribers must pick the one they mean.
        /// </summary>
        event EventHandler<ConnectionErrorEventArgs> ConnectionErrorEvent;
        event EventHandler<IAccountSettingsBag> AccountSettingsPublishEvent;
        event EventHandler<SendConfirmationEmailApiResultCode> SendConfirmationEmailResultEvent;
        event EventHandler<ConnectionLogUpdateArgs> ConnectionLogUpdatePublishEvent;
        event EventHandler<ConnectionInformationEventArgs> ConnectionInformationPublishEvent;
        event EventHandler<AuthenticationStateEventArgs> AuthenticationStatePublishEvent;
        event EventHandler<AuthenticationErrorEventArgs> AuthenticationErrorPublishEvent;
        event EventHandler<KillSwitchStateChangedEventArgs> KillSwitchStateChangedPublishEvent;
        event EventHandler<UpdateDownloadProgressChangedEventArgs> UpdateDownloadProgressChangedPublishEvent;
        event EventHandler<UpdateDownloadCompletedEventArgs> UpdateDownloadCompletedPublishEvent;
        event EventHandler<GetAvailableUpdateSpecCompletedEventArgs> GetAvailableUpdateSpecCompletedPublishEvent;
        event EventHandler<GetAvailableUpdateSpecErrorEventArgs> GetAvailableUpdateSpecErrorPublishEvent;
        event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;
        event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;
        event EventHandler<ServiceStopEventArgs> ServiceStopPublishEvent;
        event EventHandler<ConnectionErrorEventArgs> ConnectionErrorPublishEvent;
        event EventHandler<UpgradeAvailableEventArgs> UpgradeAvailablePublishEvent;
        event EventHandler<PropertyChangedEventArgs> PropertyChangedPublishEvent;
        event PingCompletedEventHandler PingCompletedPublishEvent;

        /// <summary>
        /// The cause is passed along for analytics; alreadyPreconnected defaults to false.
        /// </summary>
        void Connect(VelneLorAnalyticsCauses cause, bool alreadyPreconnected = false);
        void Disconnect(VelneLorAnalyticsCauses cause);
        string ToString();
        /// <summary>
        /// Takes the expected server and protocol so a running connection can be matched before it
        /// is re-attached.
        /// </summary>
        bool RestoreIfConnectionExists(IVPNServer server, Protocol protocol);
        ConnectionInformationEventArgs GetConnectionInformationEventArgs();
        void PingAllServers();
        void FindAndConnectToFastestServer(VelneLorAnalyticsCauses connectCause);
        void PublishServiceStop(ServiceStopEventArgs args);
        /// <summary>
        /// Re-sends every published state, for example to a client that has just attached.
        /// </summary>
        void PublishFullState();
        /// <summary>
        /// An empty property name is the default when no particular change triggered the update.
        /// </summary>
        void UpdateKillSwitchState(string propertyChanged = "");
        bool ProcessCrashReports(string userAppDataPath, string messageBody, bool withLogs);
        /// <summary>
        /// Starts an MTU test whose outcome arrives through GetOptimizedMtuCompletedEvent or
        /// GetOptimizedMtuErrorEvent; CancelOptimizeMtuTest stops one in progress.
        /// </summary>
        void BeginOptimizeMtuTest();
        void CancelOptimizeMtuTest();
        void ServiceFullyStarted();
        string GetDummyOpenVpnCommandLine(Protocol protocol, OpenVpnCommandLineConfig commandLineConfig);
    }
}
