/*
 * Launches openvpn with a management port, attaches a TCP client to that port and runs one
 * background reading loop per attachment. StartOpenVpn or StartMtuTest must come first, since
 * Connect talks only over the attachment they open, and each manager carries out one startup,
 * because _startupResult can be completed just once. Commands go out through SendCommand, which
 * queues a PendingReply under _lock; ProcessLine hands each line not starting with '>' to the head
 * of that queue and routes the '>' lines to ProcessMessage. Their handling ends in ReportError,
 * RaiseDisconnected or RaiseEvent, and flags set under _lock make the first error and the
 * Disconnected event go out at most once each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Classes;
using CybeDex.Enums;
using Log;
using WelleRo.Utilities;

namespace CybeDex
{
    /// <summary>
    /// Runs openvpn and drives it over its management interface (OMI) on 127.0.0.1. openvpn starts
    /// on hold; Connect releases the hold and answers the credential prompt; the >STATE, >LOG,
    /// >PASSWORD, >FATAL and >BYTECOUNT lines become the events. Replies come back in the order the
    /// commands were sent. Disposing detaches from the management interface but leaves openvpn
    /// running, so a later manager can re-attach with RestoreOpenVpn.
    /// </summary>
    public class OpenVpnManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// Used both in the --management argument and by Attach, so openvpn listens where the
        /// manager connects.
        /// </summary>
        private const string ManagementAddress = "127.0.0.1";
        private const string SuccessReply = "SUCCESS";
        private const string EndOfReply = "END";
        /// <summary>
        /// How long StartProcess keeps trying to reach the management port of the openvpn it just
        /// launched.
        /// </summary>
        private static readonly TimeSpan AttachTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long Reply waits for any single command's answer before giving null.
        /// </summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long Connect waits, after releasing the hold, for openvpn to ask for credentials.
        /// </summary>
        private static readonly TimeSpan CredentialsRequestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long Disconnect, and the handling of a lost interface, wait for openvpn to exit.
        /// </summary>
        private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Texts of the >LOG, >FATAL and >PASSWORD lines and the error each one means; the first
        /// match wins.
        /// </summary>
        private static readonly Dictionary<string, OpenVpnErrorCode> ErrorTexts = new Dictionary<string, OpenVpnErrorCode>
        {
            { OpenVpnConstants.AuthFailedStr, OpenVpnErrorCode.AuthenticationFailure },
            { OpenVpnConstants.OmiPasswordAuthFailed, OpenVpnErrorCode.AuthenticationFailure },
            { OpenVpnConstants.NoAvailableTapAdapterStr, OpenVpnErrorCode.NoAvailableTAPAdapter },
            { OpenVpnConstants.NoAvailableTapAdapterStr1, OpenVpnErrorCode.NoAvailableTAPAdapter },
            { OpenVpnConstants.NoAvailableTapAdapterStr2, OpenVpnErrorCode.NoAvailableTAPAdapter },
            { OpenVpnConstants.NoTapAdaptersInstalled, OpenVpnErrorCode.NoInstalledTAPAdapters },
            { OpenVpnConstants.RouteAdditionFailedStr, OpenVpnErrorCode.RouteAdditionFailure },
            { OpenVpnConstants.BandWidthSlowStr, OpenVpnErrorCode.SlowBandwidth },
            { OpenVpnConstants.TlsKeyNegotiationFailed, OpenVpnErrorCode.TLSKeyNegotiationTimeout },
            { OpenVpnConstants.TlsHandShakeFailed, OpenVpnErrorCode.TLSKeyNegotiationFailed },
            { OpenVpnConstants.TlsKeySyncError, OpenVpnErrorCode.TLSKeySyncError },
            { OpenVpnConstants.TapDriverFailed, OpenVpnErrorCode.IPRefreshOrTAPDriverFailure },
            { OpenVpnConstants.TapCreateFailed, OpenVpnErrorCode.IPRefreshOrTAPDriverFailure },
            { OpenVpnConstants.CannotReachInternetStr, OpenVpnErrorCode.InternetUnreachable },
            { OpenVpnConstants.InitializationCompleteWithErrors, OpenVpnErrorCode.InitializationCompletedWithErrors },
        };

        /// <summary>
        /// Guards the reply queue, the client and writer, the error and disconnected flags and the
        /// event chain, which the reading loop and callers touch from different threads.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Replies arrive in command order, so the head of this queue always owns the next reply
        /// line; SendCommand enqueues and writes under one lock so queue order matches wire order.
        /// </summary>
        private readonly Queue<PendingReply> _pendingReplies = new Queue<PendingReply>();

        /// <summary>
        /// Until Connect has entered the credentials, an error completes this source and Connect
        /// returns it; afterwards it holds Success and errors are raised as OpenVpnErrorEvent.
        /// </summary>
        private readonly TaskCompletionSource<OpenVpnErrorCode> _startupResult = NewSource<OpenVpnErrorCode>();
        /// <summary>
        /// Completed by the first &gt;PASSWORD line asking for credentials; Connect waits on it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _credentialsRequested = NewSource<bool>();

        /// <summary>
        /// Set by StartProcess on launch, or by RestoreOpenVpn from the pid openvpn reports.
        /// </summary>
        private Process _process;
        private TcpClient _managementClient;
        private StreamWriter _managementWriter;
        /// <summary>
        /// Tail of the chain RaiseEvent appends to; each event handler runs after the previous one
        /// finishes.
        /// </summary>
        private Task _eventsRaised = Task.CompletedTask;
        /// <summary>
        /// Connecting once launched, Connected on openvpn's CONNECTED state or a restore,
        /// Disconnecting on EXITING, Disconnected after RaiseDisconnected or a failed start; a
        /// FATAL line or a lost interface reads it to choose between ProcessCrashed and
        /// ExitWithErrorDuringStart.
        /// </summary>
        private OpenVpnManagerStates _state = OpenVpnManagerStates.Disconnected;
        /// <summary>
        /// The last &gt;BYTECOUNT totals; while a total is still zero, its next positive value
        /// raises the first-packet event for that direction.
        /// </summary>
        private long _bytesIn;
        private long _bytesOut;
        /// <summary>
        /// Makes ProcessLog look for the test's result and the loss of the interface report an MTU
        /// error.
        /// </summary>
        private bool _runningMtuTest;
        /// <summary>
        /// Set by the first reported error, and by a finished MTU test so the disconnect that
        /// follows it reports nothing.
        /// </summary>
        private bool _errorRaised;
        /// <summary>
        /// Set before a deliberate stop, so ReportError and the lost-interface handling stay quiet
        /// while openvpn goes down.
        /// </summary>
        private bool _disconnecting;
        /// <summary>
        /// Keeps the Disconnected state event to one per manager, whether Disconnect or a lost
        /// interface comes first.
        /// </summary>
        private bool _disconnectedRaised;
        private bool _disposed;

        /// <summary>
        /// Resolved on each use rather than held.
        /// </summary>
        private ILogger Logger => this.Resolve<ILogger>();

        #endregion

        #region Events

        public event EventHandler<OpenVpnConnectionStateEventArgs> OpenVpnConnectionStateEvent;
        public event EventHandler<OpenVpnManagerErrorEventArgs> OpenVpnErrorEvent;
        public event EventHandler<GetOptimizedMtuCompletedEventArgs> OpenVpnMtuOptimizeCompletedEvent;
        public event EventHandler<GetOptimizedMtuErrorEventArgs> OpenVpnMtuOptimizeErrorEvent;
        public event Action<Exception> ExceptionThrown;

        /// <summary>
        /// The first bytes went out to the server (from >BYTECOUNT).
        /// </summary>
        public event Action FirstPacketSent;

        /// <summary>
        /// The first bytes came back from the server (from >BYTECOUNT).
        /// </summary>
        public event Action FirstReplyRecieved;

        /// <summary>
        /// The server accepted the credentials and openvpn pulls its configuration (GET_CONFIG).
        /// </summary>
        public event Action HandshakeSucceeded;

        /// <summary>
        /// openvpn assigns the tunnel's address (ASSIGN_IP).
        /// </summary>
        public event Action TunnelSetupStarted;

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts openvpn for the server and attaches to its management interface; openvpn then
        /// waits on hold for Connect.
        /// </summary>
        public OpenVpnErrorCode StartOpenVpn(string host, string ip, int port, Transport transport, string ip2, Protocol protocol, IPAddress dns, IPAddress dnsAlt)
        {
            // The final false leaves out --mtu-test.
            return StartProcess(CommandLine(host, ip, port, transport, ip2, protocol, dns, dnsAlt, false));
        }

        /// <summary>
        /// Starts openvpn with --mtu-test and connects; the measured MTU comes as
        /// OpenVpnMtuOptimizeCompletedEvent, after which openvpn is stopped.
        /// </summary>
        public async Task<OpenVpnErrorCode> StartMtuTest(string host, string ip, int port, Transport transport, string ip2, Protocol protocol, CancellationToken cancelToken, IPAddress dns, IPAddress dnsAlt, NetworkCredential credential)
        {
            // Set before openvpn starts so ProcessLog already recognises the test's result line.
            _runningMtuTest = true;
            var result = StartProcess(CommandLine(host, ip, port, transport, ip2, protocol, dns, dnsAlt, true));
            // Connect runs only when the start succeeded; otherwise the start's error is returned
            // unchanged.
            return result != OpenVpnErrorCode.Success ? result : await Connect(credential, cancelToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Releases the hold and enters the credentials when openvpn asks for them. Success means
        /// they were entered, not yet verified: the verdict comes as states or as an error event.
        /// </summary>
        public async Task<OpenVpnErrorCode> Connect(NetworkCredential credential, CancellationToken cancelToken)
        {
            // With no attachment SendCommand yields null, which ReplyDetails reads as Unknown, so
            // this returns OmiSocketReadError.
            var holdReply = await Reply(SendCommand(Command(OpenVpnOmiCommands.ReleaseHold)), cancelToken).ConfigureAwait(false);
            if (ReplyDetails(holdReply) != OpenVpnOmiCommandResponseDetails.HoldReleaseSucceeded)
            {
                return EndStartup(OpenVpnErrorCode.OmiSocketReadError);
            }

            // Ends at the first of three: openvpn asking for credentials, an error ReportError has
            // put into _startupResult, or the timeout; cancelling ends the delay task and the next
            // line throws OperationCanceledException.
            var requested = await Task.WhenAny(_credentialsRequested.Task, _startupResult.Task, Task.Delay(CredentialsRequestTimeout, cancelToken)).ConfigureAwait(false);
            cancelToken.ThrowIfCancellationRequested();
            if (requested != _credentialsRequested.Task)
            {
                // If an error won the race, EndStartup cannot overwrite it and returns that error
                // instead of StartupTimeout.
                return EndStartup(OpenVpnErrorCode.StartupTimeout);
            }

            Logger.Log(AlertLevels.Info, $"OpenVPN manager entering the credentials of {credential.UserName}");
            // Username and password go one after the other, each awaited, so their replies pair
            // with them in the queue.
            var usernameReply = await Reply(SendCommand(Command(OpenVpnOmiCommands.AuthUsername, Quote(credential.UserName))), cancelToken).ConfigureAwait(false);
            var passwordReply = await Reply(SendCommand(Command(OpenVpnOmiCommands.AuthPassword, Quote(credential.Password))), cancelToken).ConfigureAwait(false);
            // The replies are compared as whole strings, so any other wording counts as a failed
            // entry.
            if (usernameReply != OpenVpnConstants.SuccessUser || passwordReply != OpenVpnConstants.SuccessPass)
            {
                return EndStartup(OpenVpnErrorCode.OmiAuthReadFailure);
            }

            // Returns Success only if no error arrived meanwhile; once this completes, later
            // errors go out as OpenVpnErrorEvent.
            return EndStartup(OpenVpnErrorCode.Success);
        }

        /// <summary>
        /// Signals openvpn to exit, kills it if it does not, and reports Disconnected.
        /// </summary>
        public async Task<ErrorCode> Disconnect()
        {
            // Set first, so closing the attachment and any FATAL line during shutdown are not
            // reported as errors.
            _disconnecting = true;
            var process = _process;
            if (IsOpenVpnProcessActive())
            {
                Logger.Log(AlertLevels.Info, "OpenVPN manager signalling openvpn to exit");
                // The reply is awaited for at most ReplyTimeout and its content ignored; exit is
                // judged from the process alone.
                await Reply(SendCommand(Command(OpenVpnOmiCommands.SendSignal, "SIGTERM")), CancellationToken.None).ConfigureAwait(false);
                await process.WaitForExitAsync(ExitTimeout, CancellationToken.None).ConfigureAwait(false);
                if (IsOpenVpnProcessActive())
                {
                    Logger.Log(AlertLevels.Warn, "OpenVPN manager killing openvpn, which did not exit on its signal");
                    process.Kill();
                }
            }

            // Clearing the fields before the close lets the reading loop see the close was
            // deliberate and stay quiet.
            CloseManagement();
            RaiseDisconnected(ConnectionTerminationAnalyticsReasons.NormalDisconnect, null);
            return ErrorCode.Success;
        }

        /// <summary>
        /// Re-attaches to an openvpn already running on the management port. Returns the time its
        /// tunnel connected, or default when none is running connected.
        /// </summary>
        public async Task<DateTime> RestoreOpenVpn(CancellationToken cancelToken)
        {
            // A zero timeout makes Attach try exactly once.
            var client = Attach(this.Resolve<IVpnAppConfigEntries>().OpenVpnManagementPort, TimeSpan.Zero);
            if (client == null)
            {
                Logger.Log(AlertLevels.Info, "OpenVPN manager found no openvpn to restore");
                return default;
            }

            OpenManagement(client);
            // Null when the reply is missing or malformed, or when no process has that id any
            // more.
            _process = ProcessFromReply(await Reply(SendCommand(Command(OpenVpnOmiCommands.GetProcessId)), cancelToken).ConfigureAwait(false));
            // untilEnd collects the multi-line history up to END, whose last state line is the
            // current one.
            var history = await Reply(SendCommand(Command(OpenVpnOmiCommands.EnableStateNotificationsWithHistory), true), cancelToken).ConfigureAwait(false);
            await Reply(SendCommand(Command(OpenVpnOmiCommands.EnableLogging)), cancelToken).ConfigureAwait(false);

            // The history ends with the current state: "<unix time>,<state>,<description>,...".
            var current = history?.Split('\n').LastOrDefault(line => line.Length > 0 && char.IsDigit(line[0]))?.Split(',');
            // Any state other than CONNECTED detaches again and leaves openvpn running.
            if (_process == null || current == null || current.Length < 2 || current[1] != OpenVpnConstants.StateConnected)
            {
                Logger.Log(AlertLevels.Info, "OpenVPN manager found openvpn, but not connected");
                CloseManagement();
                return default;
            }

            // Connected makes a later FATAL line or lost interface count as ProcessCrashed.
            _state = OpenVpnManagerStates.Connected;
            // No Connect follows a restore, so this closes the startup window and errors from now
            // on are raised as OpenVpnErrorEvent.
            _startupResult.TrySetResult(OpenVpnErrorCode.Success);
            Logger.Log(AlertLevels.Info, $"OpenVPN manager restored openvpn (process {_process.Id})");
            // The first field is seconds since the Unix epoch, returned in local time.
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(current[0])).LocalDateTime;
        }

        public bool IsOpenVpnProcessActive()
        {
            try
            {
                // HasExited throws InvalidOperationException when the Process object has no
                // process behind it, which counts here as not active.
                return _process != null && !_process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Detaches from the management interface; openvpn keeps running.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
                return;

            _disposed = true;
            // Detaching with _disposed set keeps the reading loop from treating the close as a
            // lost connection.
            CloseManagement();
        }

        #endregion

        #region Process and Management Interface

        /// <summary>
        /// ip is the address dialled, host the name the server certificate must carry, and ip2 the
        /// address given a host route through the normal gateway.
        /// </summary>
        private string CommandLine(string host, string ip, int port, Transport transport, string ip2, Protocol protocol, IPAddress dns, IPAddress dnsAlt, bool mtuTest)
        {
            var config = this.Resolve<IVpnAppConfigEntries>();
            var arguments = new StringBuilder();
            // The transport's description is the name openvpn's --proto takes.
            arguments.Append($"--client --dev tun --proto {transport.GetEnumDescription()} --remote {ip} {port} --nobind --persist-key");
            arguments.Append($" --ca \"{config.OpenVpnCertFilePath}\" --remote-cert-tls server --verify-x509-name {host} name");
            // The server itself is reached outside the tunnel.
            arguments.Append($" --route {ip2} 255.255.255.255 net_gateway");
            // --auth-retry none makes openvpn stop rather than ask again after a rejected login.
            arguments.Append(" --auth-user-pass --auth-nocache --auth-retry none");
            // --management-hold keeps openvpn waiting for Connect's hold release, and
            // --management-query-passwords makes it request the credentials over the management
            // interface, which is what Connect answers.
            arguments.Append($" --management {ManagementAddress} {config.OpenVpnManagementPort} --management-hold --management-query-passwords");
            arguments.Append($" --log \"{VelneLorCommon.OpenVPNLogPath}\" --verb 3");
            // Only OpenVPN256 adds the extra encryption option.
            if (protocol == Protocol.OpenVPN256)
                arguments.Append(" " + OpenVpnConstants.EncryptOpt);
            // Each DNS address given becomes its own --dhcp-option; a null one is left out.
            if (dns != null)
                arguments.Append($" --dhcp-option DNS {dns}");
            if (dnsAlt != null)
                arguments.Append($" --dhcp-option DNS {dnsAlt}");
            if (mtuTest)
                arguments.Append(" --mtu-test");
            return arguments.ToString();
        }

        /// <summary>
        /// Launches openvpn, attaches to its management port, checks that the process answering is
        /// the one launched and turns on state, log and byte-count messages; each failure after
        /// launch kills openvpn through StopStartedProcess.
        /// </summary>
        private OpenVpnErrorCode StartProcess(string arguments)
        {
            var config = this.Resolve<IVpnAppConfigEntries>();
            try
            {
                var startInfo = new ProcessStartInfo(config.OpenVpnAppPath, arguments);
                startInfo.HideConsoleWindow();
                // Process.Start can also return null without throwing; the check below covers both
                // outcomes.
                _process = Process.Start(startInfo);
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
                Logger.Log(AlertLevels.Error, $"OpenVPN manager failed to start {config.OpenVpnAppPath}", e);
            }

            if (_process == null)
                return OpenVpnErrorCode.ProcessCreationFailure;

            Logger.Log(AlertLevels.Info, $"OpenVPN manager started openvpn (process {_process.Id}): {arguments}");
            // openvpn's console output goes to the debug log a line at a time.
            _process.OutputDataReceived += (sender, args) => { if (args.Data != null) Logger.Log(AlertLevels.Debug, "openvpn: " + args.Data); };
            _process.BeginOutputReadLine();
            // Connecting from here makes an early FATAL line map to ExitWithErrorDuringStart.
            _state = OpenVpnManagerStates.Connecting;

            var client = Attach(config.OpenVpnManagementPort, AttachTimeout);
            if (client == null)
            {
                Logger.Log(AlertLevels.Error, $"OpenVPN manager could not attach to the management interface on port {config.OpenVpnManagementPort}");
                // A process that already exited means openvpn itself failed; one still running
                // that never opened the port means the socket failed.
                return StopStartedProcess(_process.HasExited ? OpenVpnErrorCode.ExitWithErrorDuringStart : OpenVpnErrorCode.ManagementSocketCreationFailure);
            }

            OpenManagement(client);
            // Another openvpn that holds the port answers with its own process id.
            var processId = ProcessIdFromReply(Reply(SendCommand(Command(OpenVpnOmiCommands.GetProcessId)), CancellationToken.None).Result);
            // A missing or failed reply gives 0, which also differs from the launched id and ends
            // the start.
            if (processId != _process.Id)
            {
                Logger.Log(AlertLevels.Error, $"OpenVPN manager found process {processId} on the management port");
                CloseManagement();
                return StopStartedProcess(OpenVpnErrorCode.ManagementPortAlreadyUsed);
            }

            // All three are written before any reply is awaited; the queue pairs each reply with
            // its command.
            var replies = new[]
            {
                SendCommand(Command(OpenVpnOmiCommands.EnableStateNotifications)),
                SendCommand(Command(OpenVpnOmiCommands.EnableLogging)),
                SendCommand(Command(OpenVpnOmiCommands.SetByteCountInterval, 1)),
            };
            // Each reply waits at most ReplyTimeout, and the first failure ends the check.
            if (replies.Any(reply => !IsSuccess(Reply(reply, CancellationToken.None).Result)))
            {
                return StopStartedProcess(OpenVpnErrorCode.OmiSocketReadError);
            }

            return OpenVpnErrorCode.Success;
        }

        private OpenVpnErrorCode StopStartedProcess(OpenVpnErrorCode error)
        {
            // Set first so the close and the kill that follow are not reported as errors.
            _disconnecting = true;
            CloseManagement();
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
            }
            catch (InvalidOperationException)
            {
            }

            _state = OpenVpnManagerStates.Disconnected;
            return error;
        }

        /// <summary>
        /// Connects to the management port, trying again until openvpn listens, it exits or the
        /// timeout runs out (a zero timeout tries once).
        /// </summary>
        private TcpClient Attach(int port, TimeSpan timeout)
        {
            // With a zero timeout the deadline has passed after the first failure, so only one
            // attempt is made.
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                // A fresh client per attempt; the failed one is closed.
                var client = new TcpClient();
                try
                {
                    client.Connect(ManagementAddress, port);
                    return client;
                }
                catch (SocketException)
                {
                    client.Close();
                    // Gives up early once the launched openvpn has exited, since nothing will
                    // listen any more.
                    if (DateTime.UtcNow >= deadline || _process?.HasExited == true)
                        return null;

                    // 100 ms between attempts, so a 10 s timeout allows about a hundred tries.
                    Thread.Sleep(100);
                }
            }
        }

        private void OpenManagement(TcpClient client)
        {
            var stream = client.GetStream();
            lock (_lock)
            {
                _managementClient = client;
                // UTF-8 without a byte order mark, CRLF line ends and AutoFlush, so each command
                // reaches openvpn as soon as it is written.
                _managementWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            }

            // The client goes with the loop so OnManagementClosed can tell whether this attachment
            // is still current.
            Task.Run(() => ReadManagement(client, new StreamReader(stream, Encoding.UTF8)));
        }

        private void CloseManagement()
        {
            TcpClient client;
            lock (_lock)
            {
                // Clears the fields before closing, which the reading loop's close handling reads
                // as a deliberate detach.
                client = _managementClient;
                _managementClient = null;
                _managementWriter = null;
            }

            client?.Close();
        }

        private async Task ReadManagement(TcpClient client, StreamReader reader)
        {
            string closedBecause = null;
            try
            {
                string line;
                // A null line means openvpn closed the connection; the loop then ends normally
                // with no reason recorded.
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    ProcessLine(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                // These are the expected ways a socket ends; the message becomes the debug text of
                // the Disconnected event.
                closedBecause = e.Message;
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error, "OpenVPN manager failed to read the management interface", e);
                // An unexpected failure leaves the reason null, so the close cannot count as a
                // remote disconnect.
                RaiseEvent(() => ExceptionThrown?.Invoke(e));
            }

            OnManagementClosed(client, closedBecause);
        }

        private Task<string> SendCommand(string command, bool untilEnd = false)
        {
            var reply = new PendingReply(untilEnd);
            lock (_lock)
            {
                // No attachment: the reply completes at once with null instead of waiting for
                // ReplyTimeout.
                if (_managementWriter == null)
                {
                    reply.Source.TrySetResult(null);
                    return reply.Source.Task;
                }

                // Queued before writing, so a reply that comes back at once finds its entry.
                _pendingReplies.Enqueue(reply);
                try
                {
                    _managementWriter.WriteLine(command);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    reply.Source.TrySetResult(null);
                }
            }

            return reply.Source.Task;
        }

        /// <summary>
        /// The reply, or null when none came in time or the management interface closed.
        /// </summary>
        private static async Task<string> Reply(Task<string> reply, CancellationToken cancelToken)
        {
            // Cancelling ends the delay, and the next line turns that into
            // OperationCanceledException.
            await Task.WhenAny(reply, Task.Delay(ReplyTimeout, cancelToken)).ConfigureAwait(false);
            cancelToken.ThrowIfCancellationRequested();
            // A timeout gives null, which every caller treats as a failed reply.
            return reply.IsCompleted ? reply.Result : null;
        }

        private static string Command(OpenVpnOmiCommands command, object argument = null)
        {
            // The enum's description is a format string and the argument fills its {0};
            // SetByteCountInterval with 1 puts "1" there.
            return string.Format(command.GetEnumDescription(), argument);
        }

        /// <summary>
        /// Quotes a value for the management interface, which reads \ as an escape inside quotes.
        /// </summary>
        private static string Quote(string value)
        {
            // For example, a"b\c becomes "a\"b\\c", and null becomes "".
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static bool IsSuccess(string reply)
        {
            // Compares the text before the first ':' with the response descriptions; "SUCCESS:
            // pid=1234" gives "SUCCESS", and a null reply gives false.
            return reply?.Split(':')[0].GetValueFromDescriptionOrDefault(OpenVpnOmiCommandResponses.Unknown) == OpenVpnOmiCommandResponses.Success;
        }

        private static OpenVpnOmiCommandResponseDetails ReplyDetails(string reply)
        {
            // Skips "SUCCESS:" (SuccessReply.Length + 1 = 8 characters) and trims, so "SUCCESS: x"
            // is looked up as "x".
            return IsSuccess(reply)
                ? reply.Substring(SuccessReply.Length + 1).Trim().GetValueFromDescriptionOrDefault(OpenVpnOmiCommandResponseDetails.Unknown)
                : OpenVpnOmiCommandResponseDetails.Unknown;
        }

        /// <summary>
        /// Reads "SUCCESS: pid=1234"; 0 when the reply is another.
        /// </summary>
        private static int ProcessIdFromReply(string reply)
        {
            // "SUCCESS: pid=1234" splits at '=' into "SUCCESS: pid" and "1234", giving 1234.
            return IsSuccess(reply) && int.TryParse(reply.Split('=').Last(), out var processId) ? processId : 0;
        }

        private static Process ProcessFromReply(string reply)
        {
            var processId = ProcessIdFromReply(reply);
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch turns into null.
                return processId == 0 ? null : Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static TaskCompletionSource<T> NewSource<T>()
        {
            // Continuations run on the pool, never on the thread that reads the management interface.
            return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        #endregion

        #region Management Messages

        private void ProcessLine(string line)
        {
            // Lines starting with '>' are messages openvpn sends on its own; every other line
            // answers a command.
            if (line.StartsWith(">"))
            {
                var separator = line.IndexOf(':');
                // ">STATE:1,CONNECTED" gives the type "STATE" and the text "1,CONNECTED"; a line
                // without ':' is all type, with empty text.
                var type = (separator > 0 ? line.Substring(1, separator - 1) : line.Substring(1)).GetValueFromDescriptionOrDefault(OpenVpnOmiMessageTypes.Unknown);
                ProcessMessage(type, separator > 0 ? line.Substring(separator + 1) : "");
                return;
            }

            PendingReply reply;
            lock (_lock)
            {
                // Only the head of the queue takes the line, and it leaves the queue once its
                // reply is complete.
                reply = _pendingReplies.Count > 0 ? _pendingReplies.Peek() : null;
                if (reply?.Add(line) == true)
                    _pendingReplies.Dequeue();
            }

            if (reply == null)
                Logger.Log(AlertLevels.Debug, $"OpenVPN manager got a reply to no command: {line}");
        }

        private void ProcessMessage(OpenVpnOmiMessageTypes type, string text)
        {
            switch (type)
            {
                case OpenVpnOmiMessageTypes.State:
                    ProcessState(text);
                    break;
                case OpenVpnOmiMessageTypes.Log:
                    // A >LOG text is "<time>,<flags>,<message>"; splitting into at most three
                    // keeps commas in the message, so "1,W,a,b" gives "a,b".
                    ProcessLog(text.Split(new[] { ',' }, 3).Last());
                    break;
                case OpenVpnOmiMessageTypes.Password:
                    // A credential request completes Connect's wait; any other >PASSWORD text is a
                    // failure, read from ErrorTexts or else OmiAuthReadFailure.
                    if (text.StartsWith(OpenVpnConstants.OmiPasswordAuthRequested))
                        _credentialsRequested.TrySetResult(true);
                    else
                        ReportError(ErrorFromText(text) ?? OpenVpnErrorCode.OmiAuthReadFailure);
                    break;
                case OpenVpnOmiMessageTypes.Fatal:
                    Logger.Log(AlertLevels.Error, "openvpn: " + text);
                    // Without a known text, a FATAL line counts as a crash once connected and as a
                    // failed start before that.
                    ReportError(ErrorFromText(text) ?? (_state == OpenVpnManagerStates.Connected ? OpenVpnErrorCode.ProcessCrashed : OpenVpnErrorCode.ExitWithErrorDuringStart));
                    break;
                case OpenVpnOmiMessageTypes.ByteCount:
                    ProcessByteCount(text);
                    break;
                default:
                    Logger.Log(AlertLevels.Debug, $"openvpn {type}: {text}");
                    break;
            }
        }

        /// <summary>
        /// Reads "<unix time>,<state>,<description>,..."; states the connector does not know (such as
        /// RESOLVE or TCP_CONNECT) are only logged.
        /// </summary>
        private void ProcessState(string text)
        {
            var fields = text.Split(',');
            OpenVpnConnectionState state;
            try
            {
                // The second field is the state name; a name the conversion does not know throws
                // ArgumentOutOfRangeException, caught below.
                state = (fields.Length > 1 ? fields[1] : text).ToOpenVpnConnectionState();
            }
            catch (ArgumentOutOfRangeException)
            {
                Logger.Log(AlertLevels.Debug, "openvpn state " + text);
                return;
            }

            Logger.Log(AlertLevels.Info, "openvpn state " + text);
            switch (state)
            {
                case OpenVpnConnectionState.GetConfig:
                    RaiseEvent(() => HandshakeSucceeded?.Invoke());
                    break;
                case OpenVpnConnectionState.AssignIP:
                    RaiseEvent(() => TunnelSetupStarted?.Invoke());
                    break;
                case OpenVpnConnectionState.Connected:
                    _state = OpenVpnManagerStates.Connected;
                    break;
                // A RECONNECTING state whose text shows an authentication failure is reported as
                // one; other reconnects only raise the state event.
                case OpenVpnConnectionState.Reconnecting when text.Contains(OpenVpnConstants.AuthFailInterface):
                    ReportError(OpenVpnErrorCode.AuthenticationFailure);
                    break;
                case OpenVpnConnectionState.Exiting:
                    _state = OpenVpnManagerStates.Disconnecting;
                    break;
            }

            // Every known state is also raised as a state event, queued after any specific event
            // above.
            RaiseEvent(() => OpenVpnConnectionStateEvent?.Invoke(this, new OpenVpnConnectionStateEventArgs(state)));
        }

        private void ProcessLog(string message)
        {
            // An inactivity timeout raises a Reconnecting termination with LinkFailure and skips
            // the error texts.
            if (message.Contains(OpenVpnConstants.TerminatingDueToInactivityTimeout))
            {
                RaiseEvent(() => OpenVpnConnectionStateEvent?.Invoke(this, new OpenVPNConnectionTerminatedEventArgs(OpenVpnConnectionState.Reconnecting, ConnectionTerminationAnalyticsReasons.LinkFailure, message, true, true)));
                return;
            }

            if (_runningMtuTest && message.Contains(OpenVpnConstants.MtuTestCompleted))
            {
                // "[Tried,Actual] local->remote=[1573,1573] remote->local=[1573,1573]": the smaller
                // actual size of the two directions.
                var sizes = Regex.Matches(message, @"\[(\d+),(\d+)\]").Cast<Match>().Select(match => int.Parse(match.Groups[2].Value)).ToList();
                // Set first, so the disconnect that ends the test raises neither an error nor an
                // MTU error.
                _errorRaised = true;
                // Not awaited: Disconnect waits for replies that only this reading loop, which
                // called ProcessLog, can deliver.
                _ = FinishMtuTest(sizes.Count > 0 ? sizes.Min() : (int?)null);
                return;
            }

            var error = ErrorFromText(message);
            if (error != null)
            {
                Logger.Log(AlertLevels.Error, "openvpn: " + message);
                ReportError(error.Value);
            }
        }

        /// <summary>
        /// Stops the test's openvpn, then reports the MTU, so a connect may follow at once.
        /// </summary>
        private async Task FinishMtuTest(int? mtu)
        {
            // Disconnecting first lets a handler of the MTU event connect again straight away.
            await Disconnect().ConfigureAwait(false);
            if (mtu != null)
                RaiseEvent(() => OpenVpnMtuOptimizeCompletedEvent?.Invoke(this, new GetOptimizedMtuCompletedEventArgs { OptimizedMtu = mtu.Value }));
            else
                RaiseEvent(() => OpenVpnMtuOptimizeErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs()));
        }

        /// <summary>
        /// Reads "<bytes in>,<bytes out>": the first bytes out and the first bytes in are the first
        /// packet sent and the first reply received.
        /// </summary>
        private void ProcessByteCount(string text)
        {
            var counts = text.Split(',');
            // A malformed count line is ignored and leaves the stored totals unchanged.
            if (counts.Length < 2 || !long.TryParse(counts[0], out var bytesIn) || !long.TryParse(counts[1], out var bytesOut))
                return;

            // Compared with the previous totals, so each first-packet event fires once per
            // manager.
            if (_bytesOut == 0 && bytesOut > 0)
                RaiseEvent(() => FirstPacketSent?.Invoke());
            if (_bytesIn == 0 && bytesIn > 0)
                RaiseEvent(() => FirstReplyRecieved?.Invoke());
            _bytesIn = bytesIn;
            _bytesOut = bytesOut;
        }

        private static OpenVpnErrorCode? ErrorFromText(string text)
        {
            // With no match, FirstOrDefault returns a pair whose Key is null, which gives no
            // error.
            var match = ErrorTexts.FirstOrDefault(error => text.Contains(error.Key));
            return match.Key == null ? (OpenVpnErrorCode?)null : match.Value;
        }

        private void OnManagementClosed(TcpClient client, string closedBecause)
        {
            bool closedHere;
            lock (_lock)
            {
                // Completes every waiting command with null, so no caller waits out ReplyTimeout
                // on a dead connection.
                while (_pendingReplies.Count > 0)
                    _pendingReplies.Dequeue().Source.TrySetResult(null);

                // CloseManagement lets go of the client before it closes it.
                closedHere = _managementClient != client;
                if (!closedHere)
                {
                    _managementClient = null;
                    _managementWriter = null;
                }
            }

            // A close made by this manager, or one during a deliberate stop or after Dispose, is
            // not a lost connection.
            if (closedHere || _disconnecting || _disposed)
                return;

            Logger.Log(AlertLevels.Warn, $"OpenVPN manager lost the management interface {closedBecause}");
            // Blocks this reading thread for up to ExitTimeout so the exit check below sees
            // whether openvpn went down.
            _process?.WaitForExitAsync(ExitTimeout, CancellationToken.None).Wait();
            var processEnded = !IsOpenVpnProcessActive();
            var remoteDisconnect = closedBecause?.Contains(OpenVpnConstants.TerminatingDueToRemoteDisconnect) == true;
            // A test that ended without its result line still reports an MTU error once.
            if (_runningMtuTest && !_errorRaised)
            {
                _errorRaised = true;
                RaiseEvent(() => OpenVpnMtuOptimizeErrorEvent?.Invoke(this, new GetOptimizedMtuErrorEventArgs()));
            }

            // Still running means only the interface closed; exited after CONNECTED is a crash;
            // exited earlier is a failed start.
            ReportError(!processEnded ? OpenVpnErrorCode.OMIServerClosedConnection
                : _state == OpenVpnManagerStates.Connected ? OpenVpnErrorCode.ProcessCrashed
                : OpenVpnErrorCode.ExitWithErrorDuringStart);
            // The reason is read from the socket failure's message, so a normal end of stream
            // counts as a crash.
            RaiseDisconnected(remoteDisconnect ? ConnectionTerminationAnalyticsReasons.RemoteDisconnection : ConnectionTerminationAnalyticsReasons.ProcessCrashed, closedBecause);
        }

        #endregion

        #region Raising Events

        /// <summary>
        /// Reports the first error of this run: to Connect while it waits, else as OpenVpnErrorEvent.
        /// </summary>
        private void ReportError(OpenVpnErrorCode error)
        {
            lock (_lock)
            {
                // Only the first error of a run is reported, and none while stopping on purpose.
                if (_errorRaised || _disconnecting)
                    return;

                _errorRaised = true;
            }

            Logger.Log(AlertLevels.Error, $"OpenVPN manager reporting {error} ({(int)error})");
            // Succeeds only before EndStartup, in which case Connect returns this error and no
            // event is raised.
            if (_startupResult.TrySetResult(error))
                return;

            // Taken now, before the Disconnected event changes _state.
            var previousStatus = _state.ToConnectionStatus();
            RaiseEvent(() => OpenVpnErrorEvent?.Invoke(this, new OpenVpnManagerErrorEventArgs(error, previousStatus)));
        }

        /// <summary>
        /// Ends the time in which errors go to Connect; an error that came first wins.
        /// </summary>
        private OpenVpnErrorCode EndStartup(OpenVpnErrorCode result)
        {
            // TrySetResult fails if an error came first; Result cannot block because the source is
            // complete either way. An AuthenticationFailure reported while the credentials go out
            // makes EndStartup(Success) return AuthenticationFailure.
            _startupResult.TrySetResult(result);
            return _startupResult.Task.Result;
        }

        private void RaiseDisconnected(ConnectionTerminationAnalyticsReasons reason, string debugMessage)
        {
            lock (_lock)
            {
                // At most once per manager; the flag and the Disconnected state are set together
                // under the lock.
                if (_disconnectedRaised)
                    return;

                _disconnectedRaised = true;
                _state = OpenVpnManagerStates.Disconnected;
            }

            RaiseEvent(() => OpenVpnConnectionStateEvent?.Invoke(this, new OpenVPNConnectionTerminatedEventArgs(OpenVpnConnectionState.Disconnected, reason, debugMessage, false, false)));
        }

        /// <summary>
        /// Raises events one after another, in order, off the thread that reads the management
        /// interface, so a handler may send commands and wait for their replies.
        /// </summary>
        private void RaiseEvent(Action raise)
        {
            lock (_lock)
            {
                // Appended under the lock, so handlers run in the order RaiseEvent was called;
                // ContinueWith runs whatever the previous step did.
                _eventsRaised = _eventsRaised.ContinueWith(_ =>
                {
                    try
                    {
                        raise();
                    }
                    catch (Exception e)
                    {
                        Logger.Log(AlertLevels.Error, "OpenVPN manager event handler failed", e);
                        // Raised directly here, since this code is already off the reading thread
                        // and a new queued event would only follow this one.
                        ExceptionThrown?.Invoke(e);
                    }
                }, TaskScheduler.Default);
            }
        }

        #endregion

        /// <summary>
        /// A command waiting for its reply: one line, or with untilEnd the lines up to "END".
        /// </summary>
        private class PendingReply
        {
            /// <summary>
            /// False for single-line replies, which complete on their first line.
            /// </summary>
            private readonly bool _untilEnd;
            private readonly List<string> _lines = new List<string>();

            public PendingReply(bool untilEnd)
            {
                _untilEnd = untilEnd;
            }

            public TaskCompletionSource<string> Source { get; } = NewSource<string>();

            /// <summary>
            /// Takes a line; true when the reply is complete.
            /// </summary>
            public bool Add(string line)
            {
                _lines.Add(line);
                // An ERROR line also ends a multi-line reply, so a failed history request does not
                // wait for END.
                if (_untilEnd && line != EndOfReply && !line.StartsWith("ERROR"))
                    return false;

                // Lines are joined with '\n', END included: "a", "b", "END" becomes "a\nb\nEND".
                Source.TrySetResult(string.Join("\n", _lines));
                return true;
            }
        }
    }
}
