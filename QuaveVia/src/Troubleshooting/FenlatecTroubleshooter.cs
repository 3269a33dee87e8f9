using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Log;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics;

namespace QuaveVia.Troubleshooting
{
    /// <summary>
    /// Looks for a protocol that connects after another has failed: it tries the account's other
    /// protocols one by one, in the preferred order, until one connects, and reports each try.
    /// </summary>
    public class FenlatecTroubleshooter
    {
        private readonly object _lock = new object();
        private CancellationTokenSource _cancellation;
        private IList<Tuple<Protocol, Status>> _lastResults = new List<Tuple<Protocol, Status>>();

        public bool IsTroubleshooting
        {
            get { lock (_lock) return _cancellation != null; }
        }

        /// <summary>
        /// The status of each protocol tried by the last troubleshooting.
        /// </summary>
        public IList<Tuple<Protocol, Status>> LastResults => _lastResults;

        /// <summary>
        /// An attempt that failed once its server was chosen and before it was validated, or that
        /// was blocked, points at the protocol.
        /// </summary>
        public bool ShouldTroubleshoot(ConnectionAnalyticsResults result)
        {
            return result == ConnectionAnalyticsResults.Blocked ||
                   result >= ConnectionAnalyticsResults.FastestServerCalculated && result < ConnectionAnalyticsResults.ValidatedConnection;
        }

        /// <summary>
        /// The account's protocols but the failed one, each once, in the preferred order.
        /// </summary>
        public IList<Protocol> GetOrderedProtocolsForTesting(Protocol failedProtocol, IList<Protocol> accountProtocols)
        {
            return accountProtocols?.Where(protocol => protocol != failedProtocol).Distinct().OrderByPreference().ToList();
        }

        /// <summary>
        /// Connects with each protocol to test until one succeeds and gives it, or null when none
        /// did or the troubleshooting was cancelled. statusUpdated gets the overall status with
        /// the status of each protocol whenever one changes.
        /// </summary>
        public async Task<Protocol?> TroubleshootConnection(Protocol failedProtocol, IList<Protocol> accountProtocols,
            Func<Protocol, Task<bool>> connect, EventHandler<Tuple<Status, IList<Tuple<Protocol, Status>>>> statusUpdated)
        {
            CancellationToken token;
            lock (_lock)
            {
                if (_cancellation != null)
                    throw new InvalidOperationException("Troubleshooting is already under way.");
                _cancellation = new CancellationTokenSource();
                token = _cancellation.Token;
            }

            var tests = GetOrderedProtocolsForTesting(failedProtocol, accountProtocols)
                .Select(protocol => new SingleActionTest<Protocol>(protocol, connect)).ToList();
            void Report(Status status)
            {
                _lastResults = tests.Select(test => Tuple.Create(test.Input, test.Status == Status.Unknown ? Status.Initial : test.Status)).ToList();
                statusUpdated?.Invoke(this, Tuple.Create(status, _lastResults));
            }

            Protocol? successfulProtocol = null;
            try
            {
                Report(Status.InProgress);
                foreach (var test in tests.TakeWhile(_ => !token.IsCancellationRequested))
                {
                    test.StatusUpdated += (sender, status) => Report(Status.InProgress);
                    bool connected;
                    try
                    {
                        connected = await test.Run(token).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Troubleshooting {test.Input} failed: {e.Message}");
                        connected = false;
                    }

                    if (connected && !token.IsCancellationRequested)
                    {
                        successfulProtocol = test.Input;
                        break;
                    }
                }

                Report(successfulProtocol != null ? Status.Succeeded : token.IsCancellationRequested ? Status.Canceled : Status.Failed);
                this.ResolveOrDefault<IVelneLorAnalytics>()?.RecordAutomaticTroubleshooting(failedProtocol, successfulProtocol);
                return successfulProtocol;
            }
            finally
            {
                lock (_lock)
                {
                    _cancellation.Dispose();
                    _cancellation = null;
                }
            }
        }

        /// <summary>
        /// No further protocol is tried; the one under way is left to its connection.
        /// </summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _cancellation?.Cancel();
            }
        }

        /// <summary>
        /// Writes the results of the last troubleshooting, with a ping and a trace route to the
        /// selected server, to the troubleshooting log (VelneLorCommon.TroubleshootingDiagnosticsLogPath).
        /// </summary>
        public async Task<bool> GenerateLogFile()
        {
            try
            {
                var log = new StringBuilder().AppendLine($"Automatic troubleshooting, {DateTime.Now}");
                foreach (var result in _lastResults)
                    log.AppendLine($"{result.Item1}: {result.Item2}");

                var server = this.ResolveOrDefault<IVelneLorManager>()?.Server;
                if (server != null)
                {
                    var address = new Uri("http://" + server.Fqdn);
                    var diagnostics = new NetworkDiagnostics();
                    foreach (var run in new Func<Task<string>>[] { () => diagnostics.PingWithSystemAsync(address), () => diagnostics.TracerouteWithSystemAsync(address) })
                    {
                        try
                        {
                            log.AppendLine(await run().ConfigureAwait(false));
                        }
                        catch (Exception e)
                        {
                            log.AppendLine($"Diagnostics of {server.Fqdn} failed: {e.Message}");
                        }
                    }
                }

                var path = VelneLorCommon.TroubleshootingDiagnosticsLogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, log.ToString());
                return true;
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Failed to write the troubleshooting log: {e}");
                return false;
            }
        }
    }
}
