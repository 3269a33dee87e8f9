/*
 * Declares a disposable manager that counts attempts, successes, failures and disconnects and
 * holds the current and last IConnection, the current state and the last connect and disconnect
 * causes. Its events relay errors, state, public IP and country changes, MTU test results and
 * troubleshooting status. Connect, Disconnect, MTU optimization and troubleshooting requests are
 * asynchronous and return Task<bool>. CheckCanConnect and TryRestoreConnection are synchronous.
 */
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities.Diagnostics;
using WelleRo.Utilities.Diagnostics.Tests;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using QuaveVia.Classes;
using QuaveVia.Connections;
using QuaveVia.Enums;

namespace QuaveVia
{
    public interface IFenlatecConnectionManager : IDisposable
    {
        AutoReconnectManager AutoReconnector { get; }
        int ConnectionAttempts { get; }
        int ConnectionFailures { get; }
        IConnectionSelfMonitor ConnectionSelfMonitor { get; }
        int ConnectionSuccesses { get; }
        ConnectionState CurrentState { get; }
        IConnection CurrentConnection { get; }
        IConnection LastConnection { get; }
        int Disconnects { get; }
        bool IsConnected { get; }
        bool IsTroubleshooting { get; }
        /// <summary>
        /// Both causes are nullable, so either can have no value.
        /// </summary>
        FenlatecConnectCause? LastConnectCause { get; }
        FenlatecDisconnectCause? LastDisconnectCause { get; }
        string CountryCode { get; }

        event Action<ConnectionErrorEventArgs> ConnectionErrored;
        event Action<ConnectionStateEventArgs> ConnectionStateChanged;
        event Action DesyncDetected;
        event Action<int> MtuOptimizationTestCompleted;
        event Action MtuOptimizationTestFailed;
        event Action<IPAddress> PublicIpAddressChanged;
        event Action<string> CountryCodeChanged;
        /// <summary>
        /// The payload pairs an overall Status with a list giving each Protocol its own Status.
        /// </summary>
        event EventHandler<Tuple<Status, List<Tuple<Protocol, Status>>>> TroubleshootingStatusUpdated;

        /// <summary>
        /// The cause is required here, whereas IConnectionFactory.GetConnection gives its cause a
        /// default.
        /// </summary>
        Task<bool> Connect(FenlatecConnectCause cause);
        Task<bool> Disconnect(FenlatecDisconnectCause cause);
        /// <summary>
        /// Takes both the generic ConnectionConfiguration and a VpnConnectionConfig. The outcome is
        /// also reported by MtuOptimizationTestCompleted, which carries an int, or by
        /// MtuOptimizationTestFailed, which carries nothing.
        /// </summary>
        Task<bool> OptimizeMtuAsync(ConnectionConfiguration connConfig, VpnConnectionConfig openVpnConfig);
        void StopOptimizeMtuTest();
        bool TryRestoreConnection(IVpnServer server, Protocol protocol);
        Task<bool> TryTroubleshootingRequest(Request request);

        bool CheckCanConnect();
    }
}
