/*
 * Hosts the IPC.IPCServer service over a WCF named pipe at a fixed local base address, with all
 * host state held in static fields behind one eagerly built instance. Start builds a ServiceHost
 * with a transport-secured NetNamedPipeBinding that has larger size limits and no timeouts, adds
 * the IIPCServer endpoint and opens it. If opening fails or the host later faults, the handlers
 * are detached and a one-shot one-second timer is armed whose Elapsed handler calls Start again. A
 * shared counter limits how many times Start may proceed, and Stop detaches the handlers and
 * closes the host.
 */
using System;
using IPC;
using System.ServiceModel;
using Log;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml;
using System.ServiceModel.Security;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.IO.Pipes;
using IPC.Classes;
using System.Timers;

namespace QuaveVia
{
    public class IPCServerHost : IPC.IIPCServerHost
    {
        #region static members

        /// <summary>
        /// Declared before instance because static initializers run in textual order; the
        /// constructor logs, so logger must already be set.
        /// </summary>
        private static readonly FileLogger logger = FileLogger.Instance;
        private static readonly IPCServerHost instance = new IPCServerHost();

        private static bool isRunning = false;
        private const String uri = "net.pipe://localhost/com.teltalix.velnelor.2";

        //Use Endpoints to start and stop
        private const string ipcEndpoint = "velnelor_ipc";
        private const string mexEndpoint = "velnelor_mex";
        private static ServiceHost host;
        /// <summary>
        /// Has no initializer, so the value the constructor assigns during instance creation is not
        /// overwritten by a later static initializer.
        /// </summary>
        private static System.Timers.Timer serviceHostStartTimer;

        /// <summary>
        /// Counts every Start call that gets past the isRunning check, including successful ones
        /// and restarts after faults, and is never reset.
        /// </summary>
        private static int serviceHostRestartAttempts = 0;
        private const int maxServiceHostRestartAttempts = 10;

        #endregion

        #region constructors

        private IPCServerHost()
        {
            logger.Log(AlertLevels.Info, "IPC server host instantiated");
            // AutoReset false makes each arming fire only once, and Enabled false means nothing
            // fires until a failure or fault sets Enabled to true.
            serviceHostStartTimer = new System.Timers.Timer()
            {
                AutoReset = false,
                Enabled = false,
                Interval = 1000
            };
            // Without a SynchronizingObject, Elapsed is raised on a thread-pool thread, so Start
            // can run off the thread that made the first call.
            serviceHostStartTimer.Elapsed += ((sender, args) => Start());
        }

        #endregion

        #region properties

        public static IPCServerHost Instance
        {
            get { return instance; }
        }

        public static string IPCEndpointURI
        {
            get { return ConstructEndpointURI(ipcEndpoint); }
        }

        private IIPCServerCallback CurrentSubscriber
        {
            // Only valid inside a service operation, because OperationContext.Current is null
            // outside one.
            get { return OperationContext.Current.GetCallbackChannel<IIPCServerCallback>(); }
        }

        #endregion

        #region public methods

        public void Start()
        {
            if (isRunning)
            {
                return;
            }

            // Postfix increment: calls that see 0 through 9 proceed, which is ten calls in all,
            // and the eleventh sees 10 and is refused.
            if (serviceHostRestartAttempts++ >= maxServiceHostRestartAttempts)
            {
                logger.Log(AlertLevels.Critical, "Service host restart attempts exceeded, refusing to continue trying.");
                // Logs and closes any host still held, and leaves the timer unarmed, so retries
                // end here.
                Stop();
                return;
            }

            // Cancels any pending retry so that it does not fire while this attempt runs.
            serviceHostStartTimer.Stop();

            // The endpoint address added below is relative to this base, which gives the address
            // IPCEndpointURI reports.
            host = new ServiceHost(typeof(IPC.IPCServer), new Uri(uri));

            try
            {
                host.UnknownMessageReceived += host_UnknownMessageReceived;

                // Create a NetNamedPipeBinding customized to our use-case (much larger window size)
                NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
                pipeBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
                // 20e6 is 20,000,000 bytes, ten times the 2,000,000-byte message limit below.
                pipeBinding.MaxBufferPoolSize = (long)20e6; // must accomodate for message of similar size to MaxReceivedMessageSize
                pipeBinding.MaxBufferSize = (int)2e6; // default is 65536
                pipeBinding.MaxReceivedMessageSize = (long)2e6; // default is 65536L // These limits are not just for ordinary messages, but for all messages including the WSDL
                pipeBinding.ReaderQuotas = new XmlDictionaryReaderQuotas()
                {
                    MaxArrayLength = Int32.MaxValue, // for messages that contain lots of small arrays, like providers
                    MaxBytesPerRead = Int32.MaxValue,
                    MaxDepth = Int32.MaxValue,
                    MaxNameTableCharCount = Int32.MaxValue,
                    MaxStringContentLength = Int32.MaxValue
                };
                // MaxValue disables the idle and send timeouts, so a quiet client session is not
                // dropped.
                pipeBinding.ReceiveTimeout = TimeSpan.MaxValue;
                pipeBinding.SendTimeout = TimeSpan.MaxValue;

                logger.Log(AlertLevels.Info, "Adding IPC endpoint: {0}", IPCEndpointURI);
                host.AddServiceEndpoint(typeof(IIPCServer), pipeBinding, ipcEndpoint);

                logger.Log(AlertLevels.Info, "IPC server host starting");

                host.Faulted += OnFaulted;
                // Added before Open because a ServiceHost description cannot be changed once the
                // host is opened.
                host.Description.Behaviors.Add(new ErrorServiceBehavior());

                host.Open();
                // Set only after Open returns, so a throwing Open leaves isRunning false.
                isRunning = true;
            }
            catch (Exception e)
            {
                logger.Log(AlertLevels.Error, "Failed to start the ServiceHost container: {0}", e);
                if (host != null)
                {
                    // Detached so the abandoned host can no longer call back into this instance.
                    host.UnknownMessageReceived -= host_UnknownMessageReceived;
                    host.Faulted -= OnFaulted;
                }
                host = null;
                // Schedules another Start in 1000 ms.
                serviceHostStartTimer.Enabled = true;
                isRunning = false;
            }
        }

        private void host_UnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            logger.Log(AlertLevels.Info, "Unknown IPC message received: {0}", e.Message);
        }

        public void Stop()
        {
            logger.Log(AlertLevels.Info, "IPC server host shutting down");

            if (host != null)
            {
                try
                {
                    host.UnknownMessageReceived -= host_UnknownMessageReceived;
                    host.Faulted -= OnFaulted;
                    // Close can throw, for example on timeout, and the finally block still clears
                    // the state so that a later Start can build a new host.
                    host.Close(TimeSpan.FromSeconds(2));
                }
                catch (Exception e)
                {
                    logger.Log(AlertLevels.Error, "Unable to cleanly stop ServiceHost object: {0}", e);
                }
                finally
                {
                    host = null;
                    isRunning = false;
                }
            }
        }

        #endregion

        #region private static methods

        private static string ConstructEndpointURI(string endpoint)
        {
            if(String.IsNullOrEmpty(endpoint))
            {
                logger.Log(AlertLevels.Critical, "In ConstructEndpointURI, endpoint cannot be empty");
            }
            // For "velnelor_ipc" this gives uri + "/velnelor_ipc". An empty endpoint is only logged
            // and still yields uri followed by a trailing slash.
            return uri + "/" + endpoint;
        }

        #endregion

        #region private instance methods

        /// <summary>
        /// A faulted communication object cannot be closed gracefully, so it is aborted. The host
        /// field is not cleared, and the next Start replaces it.
        /// </summary>
        private void OnFaulted(object sender, EventArgs e)
        {
            logger.Log(AlertLevels.Error, "IPC service host faulted");
            ServiceHost faultedHost = sender as ServiceHost;
            if (faultedHost != null)
            {
                faultedHost.UnknownMessageReceived -= host_UnknownMessageReceived;
                faultedHost.Faulted -= OnFaulted;
                faultedHost.Abort();
            }
            isRunning = false;
            serviceHostStartTimer.Enabled = true;
        }

        #endregion
    }
}
