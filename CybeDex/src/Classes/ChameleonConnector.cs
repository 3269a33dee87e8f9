using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Windows;
using Catel.Reflection;
using Catel.IO;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Log;

namespace CybeDex.Classes
{
    #region class ChameleonConnector

    internal class ChameleonConnector : IVPNConnector, IDisposable
    {
        #region Fields

        /// <summary>
        /// Chosen once per process in the static constructor: the console logger in the designer,
        /// the file logger otherwise.
        /// </summary>
        private static readonly ILogger Logger;
        private readonly OpenVpnManager _openVpnManager;

        /// <summary>
        /// A single source per instance; once Disconnect cancels it, every later token taken from
        /// it is already cancelled.
        /// </summary>
        private readonly CancellationTokenSource _cancelConnectTokenSource = new CancellationTokenSource();
        private CancellationToken _cancelConnectToken;
        /// <summary>
        /// Set under the lock in Disconnect and never cleared, so the teardown runs once per
        /// instance.
        /// </summary>
        private volatile bool _disconnectCalled;

        private Process _chameleonProcess;
        /// <summary>
        /// Written by the proxy's output handler on another thread and polled by CreateOpenVPN,
        /// hence volatile; zero means no port read yet.
        /// </summary>
        private volatile int _chameleonPort;

        #endregion // Fields

        #region Constructors/Destructor

        static ChameleonConnector()
        {
            Logger = DesignerProperties.GetIsInDesignMode(new DependencyObject()) ? ConsoleLogger.Instance : (ILogger)FileLogger.Instance;
        }

        public ChameleonConnector(Protocol protocol)
        {
            // The manager reports state through this notifier, which routes into
            // OnConnectionState.
            var stateNotifier = new ConnectionStateNotifier(OnConnectionState);
            _openVpnManager = new OpenVpnManager(stateNotifier);
            Protocol = protocol;
        }

        #endregion // Constructors/Destructor

        #region Events

        public event EventHandler<ConnectionStateEventArgs> ConnectionState;
        public event EventHandler<ConnectionErrorEventArgs> ConnectionError;

        #endregion // Events

        #region Properties

        public Protocol Protocol { get; private set; }
        public IVPNServer Server { get; private set; }

        private void OnConnectionState(Enums.ConnectionStatus state, Enums.ConnectionSubState subState)
        {
            Logger.Log(AlertLevels.Debug, "ChameleonConnector::OnConnectionState. ConnectionStatus changed to '{0}', substate to '{1}'", state, subState);

            // A disconnected report ends the monitor loop, whose finally block then calls
            // Disconnect.
            if (state == Enums.ConnectionStatus.Disconnected)
                _cancelMonitorConnectionTokenSource.Cancel();

            var handler = ConnectionState;
            if (handler != null)
                handler(this, new ConnectionStateEventArgs { ConnectionState = state, ConnectionSubState = subState });
        }

        private void OnConnectionError(int errorCode)
        {
            OnConnectionError(new ConnectionErrorEventArgs(errorCode, new OpenVpnErrorMessageResolver()));
        }

        private void OnConnectionError(ConnectionErrorEventArgs e)
        {
            // Success and already-connected codes are passed to listeners without tearing the
            // connection down.
            if (e.ConnectionError.ErrorType != ConnectionErrorType.Success &&
                e.ConnectionError.ErrorType != ConnectionErrorType.AlreadyConnected)
            {
                Logger.Log(AlertLevels.Error, "ChameleonConnector::OnConnectionError. Error: '{0}', Message: '{1}'", e.ConnectionError.Code, e.ConnectionError.Message);

                // Runs before the handlers fire, so listeners see the error after teardown has
                // started.
                Disconnect();
            }

            var handler = ConnectionError;
            if (handler != null)
                handler(this, e);
        }
        #endregion // Properties

        #region IVPNConnector Methods

        public int Connect(IVPNServer server, string username, SecureString password)
        {
            Logger.Log(AlertLevels.Information, "ChameleonConnector::Connect. Protocol='{0}'", Protocol);

            // Listeners are told Connecting before the proxy is started.
            OnConnectionState(Enums.ConnectionStatus.Connecting, Enums.ConnectionSubState.Undefined);

            int errorCode;
            if (Protocol == Protocol.Chameleon)
            {
                // An exception from StartChameleonProcess, such as an unread proxy port, is not
                // caught here and leaves Connect.
                errorCode = (int) CreateOpenVPN(server);
            }
            else
            {
                // After Disconnect also resets Protocol to Unset, a later Connect on the same
                // instance takes this branch and returns UnknownProtocol.
                Protocol = Protocol.Unset;
                errorCode = (int)ErrorCode.UnknownProtocol;
            }

            if (errorCode != 0)
            {
                OnConnectionError(errorCode);
                Logger.Log(AlertLevels.Error, "ChameleonConnector::Connect. VPN entry creation failed: '{0}'", errorCode);
            }
            else
            {
                // Connect to VPN
                _cancelConnectToken = _cancelConnectTokenSource.Token;
                // The token lets Disconnect cancel an OpenVPN connect still in progress.
                errorCode = (int)_openVpnManager.Connect(username, password, _cancelConnectToken);

                if (errorCode != 0)
                {
                    OnConnectionError(errorCode);
                    Logger.Log(AlertLevels.Error, "ChameleonConnector::Connect. ConnectToVPN failed: '{0}'", errorCode);
                }
            }

            // Started the connection process
            Logger.Log(AlertLevels.Information, "ChameleonConnector::Connect. Done, Protocol='{0}')", Protocol);

            // Started even after a failure: OnConnectionError has then already disconnected and
            // cancelled the monitor source, so the task sees a cancelled token at once, exits, and
            // its Disconnect call returns 0 through the guard.
            StartMonitorConnectionStateThread();

            return errorCode;
        }

        public int Disconnect()
        {
            // The lock makes the test and set of the flag atomic when the monitor task, error
            // handling and callers race to disconnect.
            lock (this)
            {
                if(_disconnectCalled)
                {
                    Logger.Log(AlertLevels.Debug, "OpenVPNConnector::Disconnect() already called, skipping this call.");
                    return 0; //NO_ERROR
                }
                _disconnectCalled = true;
            }

            // Both tokens are cancelled first so an in-progress connect and the polling loop stop
            // before the tunnel is closed.
            _cancelConnectTokenSource.Cancel();
            _cancelMonitorConnectionTokenSource.Cancel();

            Logger.Log(AlertLevels.Information, "ChameleonConnector::Disconnect. Disconnecting ChameleonConnector Connection, Protocol='{0}')", Protocol);

            var result = _openVpnManager.Disconnect();

            // The proxy is killed after OpenVPN disconnects; a failed kill is only logged, so the
            // rest of the teardown still runs.
            if (_chameleonProcess != null)
            {
                try
                {
                    if (!_chameleonProcess.HasExited)
                        _chameleonProcess.Kill();
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Warning, "Exception attempting to kill Chameleon Proxy", ex);
                }
            }

            Protocol = Protocol.Unset;
            Server = null;

            Logger.Log(AlertLevels.Information, "ChameleonConnector::Disconnect. Done, Protocol='{0}')", Protocol);
            // Runs on every real disconnect, after the proxy and tunnel are gone.
            OpenVPNInterfaceManager.ResetTapInterfaces();

            // Returns the manager's disconnect code, not the result of killing the proxy.
            return result;
        }

        #endregion

        #region Methods

        #region Create Connection Methods

        private OpenVpnErrorCode CreateOpenVPN(IVPNServer server)
        {
            Logger.Log(AlertLevels.Information, "ChameleonConnector::CreateOpenVPN. Creating OpenVPN connection for '{0}'", server.FQDN);
            // The OpenVPN connection is given the server's FQDN with its domain suffix rewritten,
            // while the proxy gets the raw IP.
            var fqdn = server.FQDN.Replace(".servers.vendor.example", ".gateway.example");
            // The remote port passed to the proxy: Chameleon or OpenVPN256 gives 443, any other
            // protocol 1194.
            var port = Protocol == Protocol.Chameleon || Protocol == Protocol.OpenVPN256 ? 443 : 1194;
            StartChameleonProcess(server.IP, port);
            // Spins in 100 ms steps until the output handler has stored a nonzero port.
            while(_chameleonPort == 0)
                Thread.Sleep(100);
                
            return _openVpnManager.StartOpenVpn(fqdn, "127.0.0.1", _chameleonPort, server.IP, Protocol);
        }

        #endregion Create Connection Methods

        #region Monitor Connection State


        /// <summary>
        /// Polls until the token is cancelled or the status stops being connected; either way the
        /// finally block disconnects.
        /// </summary>
        private void MonitorConnectionState(CancellationToken token)
        {


            try
            {
                var handles = new[] { token.WaitHandle };
                while (!token.IsCancellationRequested)
                {

                    // Waits up to 5000 ms, returning early when the token is cancelled, so
                    // cancellation ends the loop without a further status check.
                    WaitHandle.WaitAny(handles, 5000);

                    if (!token.IsCancellationRequested)
                    {
                        var connectionStatus = _openVpnManager.GetConnectionStatus();
                        // The comparison ignores case, so any status other than "connected" ends
                        // the loop.
                        if (!connectionStatus.Equals("CONNECTED", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Logger.Log(AlertLevels.Warning, "Chameleon Connection state has changed from connected state.");

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, "MonitorConnectionState Thread received exception:\n{0}", ex.ToString());
            }
            finally
            {
                // Terminate the connection
                Logger.Log(AlertLevels.Information, "MonitorConnectionState Thread Terminating; Disconnecting VPN if necessary. IsCancellationRequested={0}", token.IsCancellationRequested);
                // Safe to reach after Disconnect has already run, because the guard flag turns the
                // repeat into a no-op returning 0.
                Disconnect();
            }
        }

        private void StartMonitorConnectionStateThread()
        {
            _cancelMonitorConnectionToken = _cancelMonitorConnectionTokenSource.Token;

            Logger.Log(AlertLevels.Debug, "Starting Chameleon connection state monitoring thread.");

            try
            {
                // The token is read from the field when the task starts; an exception inside
                // MonitorConnectionState is handled there, so this catch covers only scheduling
                // failures.
                TaskEx.Run(() => MonitorConnectionState(_cancelMonitorConnectionToken));
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, "MonitorConnectionState created an unexpected error: {0}", ex);
            }
        }

        #endregion // Monitor Connection State

        #region ChameleonProxy


        private void StartChameleonProcess(string hostname, int port)
        {
            // The proxy must sit next to the executing assembly.
            var pathToProxyProcess = Path.Combine(Assembly.GetExecutingAssembly().GetDirectory(), "proxy.exe");
 
            // Signalled by the output handler once a port has been parsed; the method waits on it
            // below.
            EventWaitHandle portReady = new ManualResetEvent(false);
            _chameleonProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = pathToProxyProcess,
                    Arguments = string.Format("{0} {1}", hostname, port),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = false
                },
                EnableRaisingEvents = true
            };

            _chameleonProcess.OutputDataReceived += (s, e) =>
            {
                // Only the first integer output line is used: after a port is set the zero test
                // short-circuits; a non-numeric line makes TryParse write 0, leaving the field
                // unset.
                if (_chameleonPort == 0 && int.TryParse(e.Data, NumberStyles.Integer, null, out _chameleonPort))
                {
                    Logger.Log(AlertLevels.Debug, "Chameleon Proxy Port: {0}", _chameleonPort);
                    portReady.Set();
                }

                Logger.Log(AlertLevels.Information, "Proxy Output: {0}", e.Data);
            };
            _chameleonProcess.ErrorDataReceived += (s, e) =>
            {
                Logger.Log(AlertLevels.Information, "Proxy Error Output: {0}", e.Data);
            };

            // Asynchronous reading must begin after Start, otherwise the output handlers never
            // fire.
            _chameleonProcess.Start();
            _chameleonProcess.BeginOutputReadLine();
            _chameleonProcess.BeginErrorReadLine();

            // Gives the proxy 5000 ms to print its port; on timeout the process keeps running and
            // is only killed later by Disconnect or Dispose.
            if(!portReady.WaitOne(5000) || _chameleonPort == 0)
                throw new Exception("Unable to read proxy port.");
        }

        #endregion // ChameleonProxy

        #region IDisposable Members

        private bool _isDisposed = false;

        private readonly CancellationTokenSource _cancelMonitorConnectionTokenSource = new CancellationTokenSource();
        private CancellationToken _cancelMonitorConnectionToken;

        /// <summary>
        /// Disposes of the object.
        /// </summary>
        public void Dispose()
        {
            // Makes repeated Dispose calls no-ops.
            if (!_isDisposed)
            {
                Dispose(true);
                _isDisposed = true;
            }
        }

        private void Dispose(bool doDispose)
        {
            if (doDispose)
            {
                GC.SuppressFinalize(this);
                // Stops the monitor task, which will then call Disconnect from its finally block.
                _cancelMonitorConnectionTokenSource.Cancel();
                if (_chameleonProcess != null)
                {
                    try
                    {
                        if(!_chameleonProcess.HasExited)
                            _chameleonProcess.Kill();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(AlertLevels.Warning, "Exception attempting to kill Chameleon Proxy", ex);
                    }
                    // Cleared so a later Dispose or Disconnect does not touch the killed process.
                    _chameleonProcess = null;
                }
                Logger.Log(AlertLevels.Debug, new TraceMessage(string.Empty).ToString());
            }
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the object is reclaimed by garbage collection.
        /// </summary>
        ~ChameleonConnector()
        {
            // Runs only if Dispose was never called, since Dispose suppresses finalization.
            Dispose(true);
        }

        #endregion
    }

    #endregion

    #endregion
}
