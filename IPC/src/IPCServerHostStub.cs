namespace IPC
{
	using System;
	using System.Linq;
	using System.Net.Security;
	using System.ServiceModel;
	using System.Xml;
	using Log;

	/// <summary>
	/// Provides dummy implementation for the IIPCServerHost interface.
	/// Implements the singleton pattern for the IPC server host object.
	/// Usage:
	/// IPCServerHostStub.Instance.Start();
	/// </summary>
	public class IPCServerHostStub : IIPCServerHost
	{
		/// <summary>
		/// The Uri for the testing mode.  Non-standard velnelor_mex to allow
		/// it to run concurrently with the service.
		/// </summary>
		private const string uri = "net.pipe://localhost/com.teltalix.velnelor.2";

		/// <summary>
		/// The endpoint identifier for the IPC endpoint.
		/// (Revision number 2)
		/// </summary>
		private const string ipcEndpoint = "velnelor_ipc";

		/// <summary>
		/// The endpoint identifier for the MEX endpoint.
		/// </summary>
		private const string mexEndpoint = "velnelor_mex";

		/// <summary>
		/// The ServiceHost instance.
		/// </summary>
		private static ServiceHost host;

		/// <summary>
		/// Reference to the logging system.
		/// </summary>
		private static readonly FileLogger logger = FileLogger.Instance;

		/// <summary>
		/// Reference to the global singleton instance.
		/// </summary>
		private static IPCServerHostStub instance = new IPCServerHostStub();

		/// <summary>
		/// Prevents a default instance of the IPCServer class from
		/// being instantiated.
		/// </summary>
		private IPCServerHostStub()
		{
			// The constructor runs from the static field initializer, so this message marks first
			// use of the type, and again when Instance is read after a completed Stop.
			logger.Log(AlertLevels.Debug, "IPC server host instantiated");
		}

		/// <summary>
		/// Gets the singleton instance associated with the class.
		/// </summary>
		public static IPCServerHostStub Instance
		{
			// After a completed Stop clears the field, the next read creates a fresh instance.
			get { return instance ?? (instance = new IPCServerHostStub()); }
		}

		/// <summary>
		/// Gets the URI of the IPC endpoint.
		/// </summary>
		public static string IPCEndpointURI
		{
			// This builds the URI on each read. With the constants here it is the base pipe URI
			// followed by "/velnelor_ipc".
			get { return ConstructEndpointURI(ipcEndpoint); }
		}

		/// <summary>
		/// Starts the service host so it can accept client connections.
		/// </summary>
		public void Start()
		{
			// The host is created before the try, so a failure while building the Uri or
			// ServiceHost reaches the caller instead of the error log. A second Start replaces the
			// static host without closing the earlier one.
			host = new ServiceHost(typeof(IPCServerStub), new Uri(uri));
			try
			{
				// Transport security on a named pipe keeps the channel limited to the local
				// machine and lets the protection level below apply.
				var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
				// Each message is both encrypted and signed, not only signed.
				binding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
				// MaxBufferSize must equal MaxReceivedMessageSize for a buffered named-pipe
				// binding, otherwise WCF throws when the binding is used. Both are 2,000,000
				// bytes, and the pool is ten times that.
				binding.MaxBufferPoolSize = 20000000;
				binding.MaxBufferSize = 2000000;
				binding.MaxReceivedMessageSize = 2000000;
				// These quotas are raised to int.MaxValue so the reader never rejects deep or
				// large payloads. The message-size limit above still caps each message at
				// 2,000,000 bytes.
				var quotas = new XmlDictionaryReaderQuotas();
				quotas.MaxArrayLength = int.MaxValue;
				quotas.MaxBytesPerRead = int.MaxValue;
				quotas.MaxDepth = int.MaxValue;
				quotas.MaxNameTableCharCount = int.MaxValue;
				quotas.MaxStringContentLength = int.MaxValue;
				binding.ReaderQuotas = quotas;
				// TimeSpan.MaxValue is used for both timeouts, so idle sessions and slow sends are
				// never timed out by the binding.
				binding.ReceiveTimeout = TimeSpan.MaxValue;
				binding.SendTimeout = TimeSpan.MaxValue;
				logger.Log(AlertLevels.Debug, "Adding IPC stub endpoint: {0}", IPCEndpointURI);
				// The relative address "velnelor_ipc" resolves against the base URI, which gives
				// the same value logged just above.
				host.AddServiceEndpoint(typeof(IIPCServer), binding, ipcEndpoint);
				logger.Log(AlertLevels.Debug, "IPC server host stub starting");
				// Open can throw, for example if another process already holds this pipe name.
				// That failure is logged below and not rethrown, so the host field stays set to an
				// unopened host.
				host.Open();
			}
			catch (Exception ex)
			{
				// Start returns normally after a failure, so callers cannot tell from the call
				// whether the host is listening.
				logger.Log(AlertLevels.Error, "Failed to start the ServiceHost container: {0}", ex);
			}
		}

		/// <summary>
		/// Stops the service host from accepting new connections.
		/// </summary>
		public void Stop()
		{
			logger.Log(AlertLevels.Debug, "IPC server host shutting down");
			// Stop does nothing but log when Start never ran or an earlier Stop already finished.
			if (host != null)
			{
				// abandon the service object after this many seconds
				var timeout = TimeSpan.FromSeconds(2);

				// Close waits up to two seconds for in-flight calls, then throws a
				// TimeoutException, which is logged below.
				try
				{
					host.Close(timeout);
					// This clears the singleton only when Close succeeds.
					instance = null;
				}
				catch (Exception ex)
				{
					logger.Log(AlertLevels.Error, "Unable to cleanly stop ServiceHost object: {0}", ex);
				}
				finally
				{
					// The host is dropped even if Close threw, so a later Stop skips the close
					// step and a later Start builds a new host.
					host = null;
				}
			}
		}

		/// <summary>
		/// Constructs a full endpoint URI for a server endpoint.
		/// </summary>
		/// <param name="endpoint">The endpoint to construct the URI for.</param>
		private static string ConstructEndpointURI(string endpoint)
		{
			// An empty endpoint is only logged, not rejected. Execution continues and returns the
			// base URI with a trailing "/".
			if (string.IsNullOrEmpty(endpoint))
			{
				logger.Log(AlertLevels.Fatal, "In ConstructEndpointURI, endpoint cannot be empty");
			}

			// For example, "velnelor_ipc" becomes the pipe base URI plus "/velnelor_ipc".
			return uri + "/" + endpoint;
		}
	}
}
