namespace IPC
{
	using System.Collections.Generic;
	using System.ServiceModel;
	using CybeDex;
	using CybeDex.Enums;
	using WelleRo.TeltaLix;
	using WelleRo.TeltaLix.Enums;
	using Log;

	/// <summary>
	/// Provides dummy implementations for the IIPCServer interface, hosted by IPCServerHostStub.
	/// </summary>
	internal class IPCServerStub : IIPCServer
	{
		/// <summary>
		/// Subscribes to the server.
		/// </summary>
		/// <param name="clientVersion">The version of the client attempting to connect/subscribe.</param>
		public string Subscribe(string clientVersion)
		{
			// Every subscribing client gets an empty string, whatever version it sends over the
			// pipe.
			return string.Empty;
		}

		/// <summary>
		/// Unsubscribes from the server.
		/// </summary>
		public bool Unsubscribe()
		{
			// Reports success to remote callers every time.
			return true;
		}

		/// <summary>
		/// Retrieves the username associated with the current account.
		/// </summary>
		public string GetUsername()
		{
			// The username is empty here, unlike the in-process stub's "Test". Clients over the
			// pipe must handle an empty name.
			return string.Empty;
		}

		/// <summary>
		/// Calls the /account/create web service to create a new user account.
		/// </summary>
		/// <param name="username">The name of the account to create.</param>
		/// <param name="encodedPassword">The Base64-encoded password of the account to create.</param>
		public CreateAccountApiResultCode CreateAccount(string username, string encodedPassword)
		{
			// Account creation over the pipe fails every time with UnknownFailure, and the
			// arguments are ignored.
			return CreateAccountApiResultCode.UnknownFailure;
		}

		/// <summary>
		/// Sets the user credentials that will be used to authenticate for
		/// V2 API calls.
		/// </summary>
		/// <param name="username">The name of the user to set.</param>
		/// <param name="encodedPassword">The Base64-encoded password of the user to set.</param>
		public bool SetCredentials(string username, string encodedPassword)
		{
			// Reports success, but nothing is kept between calls. Each call may run on a new
			// service instance.
			return true;
		}

		/// <summary>
		/// Clears the user credentials that will be used to authenticate for
		/// V2 API calls.
		/// </summary>
		public bool ClearCredentials()
		{
			// Reports success with no state to clear.
			return true;
		}

		/// <summary>
		/// Begins a ping server request.
		/// </summary>
		/// <param name="servers">The list of servers to ping.</param>
		public void BeginPingServers(List<VPNServer> servers)
		{
		}

		/// <summary>
		/// Finds the fastest location for the users FreedomIPs and attempts to connect to it with their country as backup
		/// </summary>
		/// <param name="connectCause"> what caused the connection event to be triggered, recorded in analytics </param>
		public void BeginFindAndConnectToFastestServer(VelneLorAnalyticsCauses connectCause)
		{
		}

		/// <summary>
		/// Retrieves the account settings in the background and sets to the provided collection.
		/// </summary>
		/// <param name="forceUpdate">Set to true to force a check for updated account settings.</param>
		public void BeginRefreshAccountSettings(bool forceUpdate = false)
		{
		}

		/// <summary>
		/// make API call to resend the confirmation email to a user's email address
		/// </summary>
		/// <param name="userEmail">email address</param>
		public void CallSendConfirmationEmailApi(string userEmail)
		{
		}

		/// <summary>
		/// Connects to the next available server.  If the API is unavailable,
		/// it attempts to connect to one of the servers configured for the application.
		/// </summary>
		/// <param name="cause"> what caused the connection event to be triggered, recorded in analytics </param>
		public void Connect(VelneLorAnalyticsCauses cause)
		{
		}

		/// <summary>
		/// Disconnects the current tunnel.
		/// </summary>
		/// <param name="cause"> what caused the connection event to be triggered, recorded in analytics </param>
		public void Disconnect(VelneLorAnalyticsCauses cause)
		{
		}

		/// <summary>
		/// Logs a new Google Analytic event.  See IAnalyticsTracker.QueueNewAnalyticsEvent().
		/// </summary>
		/// <param name="eventName">The name of the event.</param>
		/// <param name="properties">The properties of the event, or <c>null</c> if there are none.</param>
		public void QueueNewAnalyticsEvent(VelneLorAnalyticsEvents eventName, Dictionary<string, object> properties)
		{
		}

		/// <summary>
		/// Takes the given URL and returns the same URL with the addition of a single-use token for authenticating
		/// to the portal.
		/// </summary>
		/// <param name="url">The URL to create a token for.</param>
		public string UrlWithSingleUseToken(string url)
		{
			// The result is an empty string, not a URL, so clients must not assume a usable
			// address comes back.
			return string.Empty;
		}

		/// <summary>
		/// Requests the client application to dispatch all of its current status values.
		/// </summary>
		public void RequestAllStatusNotifications()
		{
		}

		/// <summary>
		/// Sets the value of the IConfigurationProperty whose ProperyName is the value of the "property" parameter.
		/// </summary>
		/// <returns>Whether the property has been succesfully set.</returns>
		/// <param name="property">The name (ProperyName) of the property to set.</param>
		/// <param name="value">The value to set the property to.</param>
		public bool SetProperty(string property, object value)
		{
			// Reports success for any input, but the value is discarded. GetProperty never
			// reflects it.
			return true;
		}

		/// <summary>
		/// Gets the value of the IConfigurationProperty whose ProperyName is the value of the "property" parameter.
		/// </summary>
		/// <returns>The value of the property.</returns>
		/// <param name="property">The name (ProperyName) of the property to get.</param>
		public object GetProperty(string property)
		{
			// Every property reads as an empty string. It goes over the wire as a string, so
			// clients expecting another type must handle it.
			return string.Empty;
		}

		/// <summary>
		/// Begin a background check for an update
		/// </summary>
		public void BeginCheckForUpdate()
		{
		}

		/// <summary>
		/// Begin the download of an update from the update feed
		/// </summary>
		public void BeginUpdateDownload(SerializableReleaseSpec release)
		{
		}

		/// <summary>
		/// Calculate the optimal mtu and save to registry
		/// </summary>
		public void BeginOptimizeMtuTest()
		{
		}

		/// <summary>
		/// Cancel the current Mtu Check
		/// </summary>
		public void CancelOptimizeMtuTest()
		{
		}

		/// <summary>
		/// Updates the userString and config settings. (Legacy Fenlatec 1.* to Fenlatec 2.0)
		/// </summary>
		public void UpgradeSettings(Dictionary<string, string> settings)
		{
		}

		/// <summary>
		/// Appends the passed event to ConnectionLog.
		/// </summary>
		/// <param name="connectionLogEntry">The event to be added to ConnectionLog.</param>
		public void AppendEventToConnectionLog(ConnectionLogEntry connectionLogEntry)
		{
		}

		/// <summary>
		/// Clears the connection logs, taking into consideration the last connection.
		/// </summary>
		public void BeginClearConnectionLog()
		{
		}

		/// <summary>
		/// Zips Minidumps, debug logs to be packaged and sent to the server; then stores them in Minidumps folder, does not send message.
		/// </summary>
		/// <param name="userAppDataPath">Defaults to "", does not gather logs</param>
		/// <param name="messageBody">The message that will be sent with the email, defaults to ""</param>
		/// <param name="withLogs">Whether or not to send logs</param>
		/// <returns>True if successful, false, otherwise</returns>
		public bool ProcessCrashReports(string userAppDataPath, string messageBody = "", bool withLogs = true)
		{
			// Reports success without creating any archive, whatever the arguments.
			return true;
		}

		/// <summary>
		/// Get a list of all of the currently visible SSID's on the system
		/// </summary>
		/// <returns>List of unique SSIDs</returns>
		public List<string> GetNetworkSsidListing()
		{
			// Each call sends an empty list, so clients must handle zero networks.
			return new List<string>();
		}
	}
}
