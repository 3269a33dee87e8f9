// Stand-in for openvpn, the OpenVPN client program, which cannot run here as the product runs it
// (it needs a TAP adapter and the product's VPN servers). It reads the command line that CybeDex's
// OpenVpnManager gives it and plays openvpn's side of the management interface on the
// --management address and port: it holds until "hold release", asks for the 'Auth' user name and
// password, then opens a TCP connection to the --remote host and port and sends the user name and
// the password there as two lines. The line it reads back is the verdict: "OK" connects (states up
// to CONNECTED); any other line is a refusal (AUTH_FAILED). A remote that cannot be reached is a
// fatal error. It exits on "signal SIGTERM" (or SIGINT).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OpenVpnStandIn
{
    /// <summary>
    /// Plays openvpn's management side on a listener thread that serves one client at a time. A
    /// second thread starts once both the user name and the password are in, and runs the exchange
    /// with the remote. Every write to the client and each change to the shared fields goes through
    /// the Sync lock. Main blocks on Exited until Exit sets it, then ends the process with the exit
    /// code Exit stored.
    /// </summary>
    internal static class Program
    {
        private static readonly object Sync = new object();
        private static readonly ManualResetEvent Exited = new ManualResetEvent(false);
        private static readonly List<string> StateHistory = new List<string>();
        private static readonly List<string> LogHistory = new List<string>();
        private static Dictionary<string, string[]> _options;
        private static StreamWriter _client;
        private static TcpClient _remote;
        /// <summary>
        /// Holding starts whether or not --management-hold was given, unlike openvpn, which waits
        /// for "hold release" only with that option.
        /// </summary>
        private static bool _holding = true;
        private static bool _stateOn;
        private static bool _logOn;
        private static int _byteCountInterval;
        private static int _exitCode;
        private static string _username;
        private static string _password;
        private static bool _sessionStarted;

        private static int Main(string[] args)
        {
            _options = ReadOptions(args);
            var management = Option("management");
            var listener = new TcpListener(IPAddress.Parse(management[0]), int.Parse(management[1]));
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"MANAGEMENT: Socket bind failed on local address [AF_INET]{management[0]}:{management[1]}: {e.Message}");
                return 1;
            }

            if (Option("log") != null)
                File.WriteAllText(Option("log")[0], "");
            Log("MANAGEMENT: TCP Socket listening on [AF_INET]" + listener.LocalEndpoint);
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            Exited.WaitOne();
            Environment.Exit(_exitCode);
            return _exitCode;
        }

        /// <summary>
        /// Serves one management client at a time; when it leaves, the next one may attach.
        /// </summary>
        private static void Serve(TcpListener listener)
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var reader = new StreamReader(client.GetStream());
                    lock (Sync)
                    {
                        _client = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                        Send(">INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info");
                        if (_holding)
                            Send(">HOLD:Waiting for hold release:0");
                    }

                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lock (Sync)
                                Command(line);
                        }
                    }
                    catch (IOException)
                    {
                    }

                    lock (Sync)
                        _client = null;
                }
            }
        }

        private static void Command(string line)
        {
            var words = Words(line);
            switch (words.FirstOrDefault())
            {
                case "state":
                    Notifications("state", words, ref _stateOn, StateHistory);
                    break;
                case "log":
                    Notifications("log", words, ref _logOn, LogHistory);
                    break;
                case "bytecount" when words.Length > 1 && int.TryParse(words[1], out var interval):
                    _byteCountInterval = interval;
                    Send("SUCCESS: bytecount interval changed");
                    break;
                // Any level given is ignored, and the same answer comes with no argument at all;
                // openvpn changes the verbosity, or reports the current level when given no
                // argument.
                case "verb":
                    Send("SUCCESS: verb level changed");
                    break;
                case "pid":
                    Send("SUCCESS: pid=" + Process.GetCurrentProcess().Id);
                    break;
                case "hold" when words.Length > 1 && words[1] == "release":
                    Send("SUCCESS: hold release succeeded");
                    if (_holding)
                    {
                        _holding = false;
                        State("CONNECTING", "");
                        Send(">PASSWORD:Need 'Auth' username/password");
                    }
                    break;
                case "username" when words.Length > 2:
                    _username = words[2];
                    Send($"SUCCESS: '{words[1]}' username entered, but not yet verified");
                    StartSessionWhenReady();
                    break;
                case "password" when words.Length > 2:
                    _password = words[2];
                    Send($"SUCCESS: '{words[1]}' password entered, but not yet verified");
                    StartSessionWhenReady();
                    break;
                // Only SIGTERM and SIGINT are taken; openvpn also accepts SIGHUP, SIGUSR1 and
                // SIGUSR2, which here get the unknown-command error.
                case "signal" when words.Length > 1 && (words[1] == "SIGTERM" || words[1] == "SIGINT"):
                    Send($"SUCCESS: signal {words[1]} thrown");
                    Exit(words[1], 0);
                    break;
                // This also catches "help", which the INFO banner offers and openvpn answers with
                // its command list.
                default:
                    Send("ERROR: unknown command, enter 'help' for more options");
                    break;
            }
        }

        /// <summary>
        /// "state|log on|off|all": real-time notifications on or off; "all" prints the history.
        /// </summary>
        private static void Notifications(string kind, string[] words, ref bool on, List<string> history)
        {
            foreach (var word in words.Skip(1))
            {
                if (word == "on" || word == "off")
                {
                    on = word == "on";
                    Send($"SUCCESS: real-time {kind} notification set to {word.ToUpperInvariant()}");
                }
                else if (word == "all")
                {
                    history.ForEach(Send);
                    Send("END");
                }
            }
        }

        private static void StartSessionWhenReady()
        {
            if (_username == null || _password == null || _sessionStarted)
                return;

            _sessionStarted = true;
            new Thread(Session) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Connects to the remote, sends the user name and password lines and acts on the verdict.
        /// </summary>
        private static void Session()
        {
            var remote = Option("remote");
            try
            {
                _remote = new TcpClient();
                _remote.Connect(remote[0], int.Parse(remote[1]));
            }
            catch (SocketException e)
            {
                Log($"TCP: connect to {remote[0]}:{remote[1]} failed: {e.Message}");
                lock (Sync)
                {
                    Send($">FATAL:Cannot reach the internet: {remote[0]}:{remote[1]} does not answer");
                    Exit("connection-failed", 1);
                }
                return;
            }

            State("WAIT", "");
            var stream = _remote.GetStream();
            var credentials = Encoding.UTF8.GetBytes(_username + "\n" + _password + "\n");
            stream.Write(credentials, 0, credentials.Length);
            ByteCount(0, credentials.Length);
            State("AUTH", "");
            string verdict;
            try
            {
                verdict = new StreamReader(stream).ReadLine();
            }
            catch (IOException)
            {
                verdict = null;
            }

            lock (Sync)
            {
                if (verdict == null)
                {
                    Send(">FATAL:Connection reset by the VPN server");
                    Exit("connection-reset", 1);
                    return;
                }

                ByteCount(Encoding.UTF8.GetByteCount(verdict) + 1, credentials.Length);
                if (verdict != "OK")
                {
                    Log("AUTH: Received control message: " + verdict);
                    Send(">PASSWORD:Verification Failed: 'Auth'");
                    Exit("auth-failure", 1);
                    return;
                }

                State("GET_CONFIG", "");
                State("ASSIGN_IP", "");
                State("ADD_ROUTES", "");
                Log("Initialization Sequence Completed");
                var remoteEnd = (IPEndPoint)_remote.Client.RemoteEndPoint;
                var localEnd = (IPEndPoint)_remote.Client.LocalEndPoint;
                State("CONNECTED", "SUCCESS", $",{remoteEnd.Address},{remoteEnd.Port},{localEnd.Address},{localEnd.Port},");
                // Logs the configured --tun-mtu, or 1500, as both the tried and the actual value
                // without measuring anything, unlike openvpn's --mtu-test.
                if (Option("mtu-test") != null)
                {
                    var mtu = Option("tun-mtu")?.FirstOrDefault() ?? "1500";
                    Log($"NOTE: Empirical MTU test completed [Tried,Actual] local->remote=[{mtu},{mtu}] remote->local=[{mtu},{mtu}]");
                }
            }
        }

        private static void Exit(string reason, int exitCode)
        {
            State("EXITING", reason);
            _remote?.Close();
            _exitCode = exitCode;
            Exited.Set();
        }

        /// <summary>
        /// ">STATE:time,state,description,tunnel ip,remote ip,remote port,local ip,local port,".
        /// </summary>
        private static void State(string state, string description, string addresses = ",,,,,")
        {
            var line = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()},{state},{description},{addresses}";
            lock (Sync)
            {
                StateHistory.Add(line);
                if (_stateOn)
                    Send(">STATE:" + line);
            }
        }

        private static void Log(string text)
        {
            var line = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()},I,{text}";
            lock (Sync)
            {
                LogHistory.Add(line);
                if (_logOn)
                    Send(">LOG:" + line);
                if (Option("log") != null)
                    File.AppendAllText(Option("log")[0], $"{DateTime.Now:ddd MMM d HH:mm:ss yyyy} {text}\n");
            }
        }

        /// <summary>
        /// Sends one notice per call, and only after the credential write and after the verdict,
        /// whatever the interval; openvpn sends byte counts every interval seconds while connected.
        /// </summary>
        private static void ByteCount(long bytesIn, long bytesOut)
        {
            if (_byteCountInterval > 0)
                Send($">BYTECOUNT:{bytesIn},{bytesOut}");
        }

        private static void Send(string line)
        {
            lock (Sync)
            {
                try
                {
                    _client?.WriteLine(line);
                }
                catch (IOException)
                {
                    _client = null;
                }
            }
        }

        /// <summary>
        /// Each "--name" with the values up to the next option.
        /// </summary>
        private static Dictionary<string, string[]> ReadOptions(string[] args)
        {
            var options = new Dictionary<string, string[]>();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                    options[args[i].Substring(2)] = args.Skip(i + 1).TakeWhile(arg => !arg.StartsWith("--")).ToArray();
            }

            return options;
        }

        private static string[] Option(string name)
        {
            return _options.TryGetValue(name, out var values) ? values : null;
        }

        /// <summary>
        /// Splits a command at spaces; double quotes group, and inside them \ escapes a character.
        /// </summary>
        private static string[] Words(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var inWord = false;
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord)
                        words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                    continue;
                }

                inWord = true;
                if (c == '"')
                    quoted = !quoted;
                else if (c == '\\' && quoted && i + 1 < line.Length)
                    word.Append(line[++i]);
                else
                    word.Append(c);
            }

            if (inWord)
                words.Add(word.ToString());
            return words.ToArray();
        }
    }
}
