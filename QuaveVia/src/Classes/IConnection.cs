/*
 * Declares one connection to an IVpnServer over a Protocol. It exposes read-only progress flags,
 * start time, results and error details, three events for reporting, and methods that connect,
 * disconnect, check or restore it. Only Cause has a setter. Being IDisposable, it also exposes
 * IsDisposed for checking that state.
 */
using CybeDex;
using CybeDex.Enums;
using WelleRo.TeltaLix.Enums;
using CybeDex.Interfaces;
using System;
using System.Net;

namespace QuaveVia.Classes
{
    public interface IConnection : IDisposable
    {
        IVpnServer Server { get; }
        Protocol Protocol { get; }
        IPAddress PublicIP { get; }
        int ConnectionId { get; }
        string Tag { get; }
        string FormattedTag { get; }
        DateTime ConnectionStart { get; }
        ConnectionAnalyticsResults ResultMessage { get; }
        string DebugMessage { get; }
        bool IsDisposed { get; }
        FenlatecConnectCause Cause { get; set; }
        bool HasStartedConnecting { get; }
        bool HasSuccessfullyConnected { get; }
        bool HasEndedConnection { get; }
        ConnectionError ConnectionError { get; }

        event EventHandler<ConnectionErrorEventArgs> ConnectionErrored;
        event EventHandler DesyncDetected;
        /// <summary>
        /// StateUpdated is an Action rather than an EventHandler, so handlers receive only the
        /// arguments and no sender.
        /// </summary>
        event Action<ConnectionStateEventArgs> StateUpdated;

        /// <summary>
        /// automaticPortSelection is a nullable bool that defaults to null, so a caller can leave
        /// the choice unspecified as well as pass true or false.
        /// </summary>
        bool Connect(NetworkCredential credentials, IPAddress alternateDnsPrimary, IPAddress alternateDnsSecondary, bool? automaticPortSelection = null);
        void Disconnect(bool intended);
        bool CheckForActiveConnection();
        void VerifyAndForceDisconnected();
        bool RestoreIfExisingConnectionExists();
    }
}
