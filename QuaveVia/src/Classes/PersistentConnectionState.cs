using System;
using System.IO;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Log;
using Newtonsoft.Json;
using WelleRo.TeltaLix;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Keeps the connection attempt under way in a file (ConnectionState.json in the common
    /// application data folder unless another file is given), so that an attempt the service did
    /// not live to finish is still recorded by analytics when it starts again.
    /// </summary>
    public class PersistentConnectionState : IPersistentConnectionState
    {
        private readonly object _lock = new object();
        private readonly string _filename;
        private State _state;

        public PersistentConnectionState() : this(Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "ConnectionState.json"))
        {
        }

        public PersistentConnectionState(string filename)
        {
            _filename = filename;
        }

        /// <summary>
        /// Writes the state last updated. The state is written at once, in the order of the calls;
        /// a failed write is logged and leaves the connection alone.
        /// </summary>
        public Task Set()
        {
            lock (_lock)
            {
                try
                {
                    if (_state != null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_filename));
                        File.WriteAllText(_filename, JsonConvert.SerializeObject(_state));
                    }
                }
                catch (Exception e)
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Could not keep the connection state: {e.Message}");
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forgets the attempt: it has been accounted for.
        /// </summary>
        public Task Reset()
        {
            lock (_lock)
            {
                _state = null;
                File.Delete(_filename);
            }
            return Task.CompletedTask;
        }

        public Task Update(IConnection connection, IVpnConnector connector, DateTime connectingStart, DateTime? connectingEnd, string resultMessage = null, string debugMessage = null)
        {
            var state = new State
            {
                Server = connection.Server as VPNServer,
                Protocol = connector?.Protocol ?? connection.Protocol,
                Cause = connection.Cause,
                Port = connector?.Port ?? 0,
                Tag = connection.Tag,
                ConnectingStart = connectingStart,
                ConnectingEnd = connectingEnd,
                ResultMessage = resultMessage,
                DebugMessage = debugMessage
            };
            lock (_lock)
            {
                _state = state;
                return Set();
            }
        }

        /// <summary>
        /// Records the attempt left in the file by an earlier run, when it names its server, and
        /// forgets it.
        /// </summary>
        public Task SendMixPanelEventIfValid()
        {
            State state;
            lock (_lock)
            {
                state = File.Exists(_filename) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(_filename)) : null;
            }

            if (state?.Server != null && state.ConnectingStart != DateTime.MinValue)
            {
                Enum.TryParse(state.ResultMessage, out ConnectionAnalyticsResults result);
                var end = state.ConnectingEnd == null || state.ConnectingEnd == DateTime.MinValue ? DateTime.Now : state.ConnectingEnd.Value;
                this.Resolve<IVelneLorAnalytics>().RecordConnectionStarted(state.Server, state.Protocol, false, state.Cause, state.Port,
                    false, result, state.DebugMessage, end - state.ConnectingStart, state.Tag);
            }

            return Reset();
        }

        private class State
        {
            public VPNServer Server { get; set; }
            public Protocol Protocol { get; set; }
            public FenlatecConnectCause Cause { get; set; }
            public int Port { get; set; }
            public string Tag { get; set; }
            public DateTime ConnectingStart { get; set; }
            public DateTime? ConnectingEnd { get; set; }
            public string ResultMessage { get; set; }
            public string DebugMessage { get; set; }
        }
    }
}
