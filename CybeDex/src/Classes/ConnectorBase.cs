using System;
using System.ComponentModel;
using System.Net;
using System.Windows;
using Catel.IoC;
using WelleRo.TeltaLix.Enums;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;
using Log;
using Exception = System.Exception;
using ILogManager = Catel.Logging.ILogManager;

namespace CybeDex.Classes
{
    /// <summary>
    /// The base class for vpn connectors (CIPSecVPN, etc...)
    /// </summary>
    public abstract class ConnectorBase : IVpnConnector
    {
        /// <summary>
        /// Backing field for CurrentStatus; defaults to New, so a fresh connector counts as neither
        /// terminated nor complete.
        /// </summary>
        private Status _currentStatus;

        /// <summary>
        /// Occurs when the optimized Mtu test is completed
        /// </summary>
        public abstract event EventHandler<GetOptimizedMtuCompletedEventArgs> GetOptimizedMtuCompletedEvent;

        /// <summary>
        /// Occurs if there was an error when checking if the optimized Mtu test is completed
        /// </summary>
        public abstract event EventHandler<GetOptimizedMtuErrorEventArgs> GetOptimizedMtuErrorEvent;

        /// <summary>
        /// Occurs when transition from INITED to INITPING
        /// i.e: we sent the first packet, and transition to need to receive acknowledgment
        /// </summary>
        public abstract event Action FirstPacketSent;

        /// <summary>
        /// Occurs when transition from INITPING to PREPARETUN
        /// i.e: This is the first time we received a reply from the server
        /// </summary>
        public abstract event Action FirstReplyRecieved;

        /// <summary>
        /// Occurs when the authentication and auth token has been sent successfully over the VPN connection.
        /// </summary>
        public abstract event Action HandshakeSucceeded;

        public abstract event Action TunnelSetupStarted;

        /// <summary>
        /// Occurs when the connection is changing
        /// </summary>
        public abstract event EventHandler<ConnectorStateChangingEventArgs> StateChanging;

        public abstract event Action<Exception> ExceptionThrown;

        /// <summary>
        /// Exposes the port we are connecting to as an integer
        /// </summary>
        public virtual int Port { get; protected set; }

        /// <summary>
        /// The server
        /// </summary>
        public virtual IVpnServer Server { get; protected set; }

        /// <summary>
        /// The protocol
        /// </summary>
        public virtual Protocol Protocol { get; protected set; }

        public virtual bool VPN_TEST { get; protected set; }

        /// <summary>
        /// Indicates whether this instance is disposed.
        /// </summary>
        public virtual bool IsDisposed { get; protected set; }

        /// <summary>
        /// Lifecycle New -&gt; Connecting -&gt; Connected -&gt; Disconnecting -&gt; Disconnected,
        /// with Failed as the other terminal state. Disconnected and Failed count as terminated.
        /// </summary>
        protected enum Status
        {
            New,
            Connecting,
            Connected,
            Disconnecting,
            Disconnected,
            Failed,
        }

        /// <summary>
        /// The main connect method
        /// </summary>
        public abstract int Connect(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential);

        /// <summary>
        /// The main disconnect method
        /// </summary>
        /// <param name="intended">Was this disconnect intended?</param>
        public abstract int Disconnect(bool intended);

        /// <summary>
        /// Restores the state of the connector if the executable is rebooted while the VPN is connected.
        /// </summary>
        public abstract bool RestoreIfConnectionExists(IVpnServer server);

        /// <summary>
        /// Checks to determine if the process is running/service is running.
        /// </summary>
        public abstract bool CheckForActiveConnection();

        /// <summary>
        /// The DnsIpAddress that the connection is set to, if available
        /// </summary>
        public virtual IPAddress DnsIpAddress { get; set; }

        /// <summary>
        /// The DnsIpAddressAlt that the connection is set to, if available
        /// </summary>
        public virtual IPAddress DnsIpAddressAlt { get; set; }

        /// <summary>
        /// Runs the optimize mtu test
        /// </summary>
        public abstract void RunOptimizeMtuTest(IVpnServer server, VpnConnectionConfig connectionConfig, NetworkCredential credential);

        /// <summary>
        /// Indicates whether the connection attempt is terminated (i.e. failure or disconnection).
        /// </summary>
        public bool IsTerminated => CurrentStatus is Status.Disconnected or Status.Failed;

        /// <summary>
        /// Indicates whether the connection attempt is complete (i.e. a result is known).
        /// </summary>
        public bool IsConnectionAttemptComplete => CurrentStatus != Status.New && CurrentStatus != Status.Connecting;
        public bool ConnectionHasSucceeded { get; }
        public string DebugMessage { get; protected set; }

        /// <summary>
        /// Cancels the Run Optimize Mtu Test.
        /// </summary>
        public abstract void CancelOptimizeMtuTest();

        /// <summary>
        /// Kills the OpenVpn process
        /// </summary>
        public abstract void KillOpenVpn();

        /// <summary>
        /// Resolved from the service locator on every access, not cached, so it always picks up
        /// whichever ILogger is currently registered.
        /// </summary>
        protected ILogger Logger => this.GetServiceLocator().ResolveType<ILogger>();

        public abstract event EventHandler<ConnectionErrorEventArgs> ConnectionError;
        public abstract event EventHandler DesyncDetected;

        public ConnectionTerminationAnalyticsReasons TerminationReason { get; protected set; } =
            ConnectionTerminationAnalyticsReasons.Unknown;

        /// <summary>
        /// In the WPF designer no service registration has run, so a console logger is registered
        /// to keep Logger from failing to resolve there.
        /// </summary>
        protected ConnectorBase()
        {
            // Mono has no WPF designer (nor its types): the check runs in a local function, which
            // is compiled only where it is called.
            if (Type.GetType("Mono.Runtime") == null && IsInDesignMode())
            {
                this.GetServiceLocator().RegisterInstance<ILogger>(ConsoleLogger.Instance);
            }

            static bool IsInDesignMode() => DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }

        public abstract void Dispose();

        /// <summary>
        /// Setting the same value is a no-op. An unexpected transition is only logged as an error;
        /// the new status is still applied, so callers must keep the order themselves.
        /// </summary>
        protected Status CurrentStatus
        {
            get => _currentStatus;
            set
            {
                if (value != _currentStatus)
                {
                    // Assert valid transition
                    switch (value)
                    {
                        // Returning to New is always logged as an error, because nothing should
                        // restart the lifecycle.
                        case Status.New:
                            this.Logger.Log(AlertLevels.Error, $"Connector transitioned to New status from {_currentStatus}.");
                            break;

                        case Status.Connecting:
                            if (_currentStatus != Status.New)
                            {
                                this.Logger.Log(AlertLevels.Error, "Connector transitioned to Connecting status from a status other than New. Previous Status: " + _currentStatus);
                            }

                            break;

                        case Status.Connected:

                            if (_currentStatus != Status.Connecting)
                            {
                                this.Logger.Log(AlertLevels.Error, "Connector transitioned to Connected status from a status other than Connecting. Previous Status: " + _currentStatus);
                            }

                            break;

                        case Status.Disconnecting:

                            if (_currentStatus != Status.Connecting && _currentStatus != Status.Connected)
                            {
                                this.Logger.Log(AlertLevels.Error, "Connector transitioned to Disconnecting status from a status other than Connecting or Connected. Previous Status: " + _currentStatus);
                            }

                            break;

                        // Disconnected and Failed are accepted from any status, since a session
                        // can end or fail at any point.
                        case Status.Disconnected:
                            break;

                        case Status.Failed:
                            break;
                    }

                    _currentStatus = value;
                }
            }
        }

        /// <summary>
        /// Records why the session ended. An Unknown reason and a null or whitespace message never
        /// replace existing values. With the overwrite flag false, a value is set only if none is
        /// known yet, so the first specific cause is kept. For example, BadAuthentication followed
        /// by NetworkChange with overwriteReason false keeps BadAuthentication.
        /// </summary>
        protected void SetTerminationReason(ConnectionTerminationAnalyticsReasons reason, string debugMessage = null, bool overwriteReason = true, bool overwriteDebugMessage = true)
        {
            if (reason != ConnectionTerminationAnalyticsReasons.Unknown)
            {
                if (overwriteReason || TerminationReason == ConnectionTerminationAnalyticsReasons.Unknown)
                {
                    TerminationReason = reason;
                }
            }

            if (!string.IsNullOrWhiteSpace(debugMessage))
            {
                if (overwriteDebugMessage || string.IsNullOrWhiteSpace(DebugMessage))
                {
                    DebugMessage = debugMessage;
                }
            }
        }

        /// <summary>
        /// Maps a connection error onto its analytics reason. ServerUnreachable and NetworkError
        /// both become NetworkChange, and any unlisted error type becomes Unknown, which
        /// SetTerminationReason then ignores.
        /// </summary>
        protected ConnectionTerminationAnalyticsReasons TerminationReasonFromErrorType(ConnectionErrorType error)
        {
            switch (error)
            {
                case ConnectionErrorType.AuthenticationFailure:
                    return ConnectionTerminationAnalyticsReasons.BadAuthentication;

                case ConnectionErrorType.ServerUnreachable:
                case ConnectionErrorType.NetworkError:
                    return ConnectionTerminationAnalyticsReasons.NetworkChange;

                case ConnectionErrorType.RemoteDisconnect:
                    return ConnectionTerminationAnalyticsReasons.RemoteDisconnection;

                case ConnectionErrorType.LocalProcessError:
                    return ConnectionTerminationAnalyticsReasons.ProcessCrashed;

                case ConnectionErrorType.PowerStateError:
                    return ConnectionTerminationAnalyticsReasons.PowerStateChange;

                case ConnectionErrorType.UserInitiated:
                    return ConnectionTerminationAnalyticsReasons.UserInitiated;

                default:
                    return ConnectionTerminationAnalyticsReasons.Unknown;
            }
        }

        /// <summary>
        /// The base version ignores disconnectTime and returns the stored reason; derived
        /// connectors may override it to use the time.
        /// </summary>
        public virtual ConnectionTerminationAnalyticsReasons GetTerminationReason(DateTime disconnectTime)
        {
            return TerminationReason;
        }
    }

    /// <summary>
    /// Data container for StateChanging event
    /// </summary>
    public class ConnectorStateChangingEventArgs
    {
        /// <summary>
        /// The state the connection is changing to
        /// </summary>
        public ConnectionState NewState { get; }

        /// <summary>
        /// Carries the state being entered, raised through StateChanging.
        /// </summary>
        public ConnectorStateChangingEventArgs(ConnectionState newState)
        {
            NewState = newState;
        }
    }
}
