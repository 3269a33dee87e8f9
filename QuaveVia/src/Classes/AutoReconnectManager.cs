using System.Threading;
using Catel.IoC;
using WelleRo.TeltaLix.Enums;
using WelleRo.Networking.Wifi;
using WelleRo.Utilities;
using CybeDex.Enums;
using Log;
using QuaveVia.Properties;

namespace QuaveVia.Classes
{
	/// <summary>
	/// Decides whether a connect request may go ahead. Automatic reconnects are capped at 5 in a
	/// row, and each kind has its own back-off of 1 to 300 seconds.
	/// </summary>
	public class AutoReconnectManager
	{
		private int _autoReconnectCount = 0;
		private readonly BackOffTimeManager AutoReconnectBackOffTimeManager = new BackOffTimeManager(1000, 300000);
		private readonly BackOffTimeManager WifiAutoReconnectBackOffTimeManager = new BackOffTimeManager(1000, 300000);
		private ILogger Logger => this.GetServiceLocator().ResolveType<ILogger>();

		public AutoReconnectManager()
		{
			AccountUsedUp = false;
		}

		public bool AccountUsedUp { get; set; }

		public bool ProcessConnectAllowed(FenlatecConnectCause cause, FenlatecConnectCause? lastConnectCause)
		{
			using (Logger.LogicalScope())
			{
				//reject auto reconnect or wifi auto reconnect cause if already over the auto reconnect threshold
				if ((cause == FenlatecConnectCause.AutoReconnect || cause == FenlatecConnectCause.WifiAutoReconnect) && _autoReconnectCount >= 5)
				{
					Logger.Log(AlertLevels.Warning, string.Format("Too many failed auto-reconnect attempts; connect request denied by AutoReconnectManager."));
					return false;
				}

				if (AccountUsedUp)
				{
					Logger.Log(AlertLevels.Information, string.Format("Account suspected of being over usage, connect request denied by AutoReconnectManager."));
					return false;
				}

				if (cause == FenlatecConnectCause.WifiAutoReconnect && WifiAutoReconnectBackOffTimeManager.Sleeping)
				{
					Logger.Log(AlertLevels.Information, string.Format("Unknown Wifi back off timer is already sleeping, connect request denied by AutoReconnectManager."));
					return false;
				}

				if (cause == FenlatecConnectCause.AutoReconnect && AutoReconnectBackOffTimeManager.Sleeping)
				{
					Logger.Log(AlertLevels.Information, string.Format("AutoreConnect back off timer is already sleeping, connect request denied by AutoReconnectManager."));
					return false;
				}

				//reset the AutoReconnectBackOffTimeManager only if the connect cause was not autoReconnect.
				if (cause == FenlatecConnectCause.AutoReconnect)
				{
					Logger.Log(AlertLevels.Debug, $"Auto reconnect on disconnect back off delay: {AutoReconnectBackOffTimeManager}");
					// Each approved auto reconnect starts the next back-off wait, so a reconnect
					// that follows soon after is refused while Sleeping is true.
					AutoReconnectBackOffTimeManager.Sleep();
				}
				else
				{
					Logger.Log(AlertLevels.Debug, $"Reset: auto reconnect counter and timer");
					AutoReconnectBackOffTimeManager.Reset();
				}

				//Reset the wifiAutoReconnectBackOffTimeManager unless the last connect cause was wifiAutoReconnect
				if (cause == FenlatecConnectCause.WifiAutoReconnect && lastConnectCause == FenlatecConnectCause.WifiAutoReconnect)
				{
					Logger.Log(AlertLevels.Debug, "Wifi auto reconnect backoff delay");
					WifiAutoReconnectBackOffTimeManager.Sleep();
				}
				else if (lastConnectCause != FenlatecConnectCause.WifiAutoReconnect)
				{
					Logger.Log(AlertLevels.Debug, "Reset: wifi auto reconnect timer");
					WifiAutoReconnectBackOffTimeManager.Reset();
				}

				Logger.Log(AlertLevels.Information, string.Format("Connect request approved by AutoReconnectManager."));
				if (cause == FenlatecConnectCause.WifiAutoReconnect || cause == FenlatecConnectCause.AutoReconnect)
				{
					// Interlocked keeps the count exact if requests race, though the threshold
					// check above is not atomic with this update.
					Interlocked.Increment(ref _autoReconnectCount);
				}
				else
				{
					Interlocked.Exchange(ref _autoReconnectCount, 0);
				}
				return true;
			}
		}

		public void Reset()
		{
			AutoReconnectBackOffTimeManager.Reset();
			WifiAutoReconnectBackOffTimeManager.Reset();
			Interlocked.Exchange(ref _autoReconnectCount, 0);
		}

		/// <summary>
		/// The connect cause is always set, even on false. An unknown-wifi reconnect takes priority
		/// over a plain reconnect on disconnect.
		/// </summary>
		internal bool ShouldReconnect(FenlatecConnectCause? _lastConnectCause,
			bool shouldBeConnected,
			out FenlatecConnectCause newConnectCause)
		{
			//we are not authenticated or should not be connected, we are not allowed to reconnect
			if (WelleRo.Utilities.ObjectExtensions.ResolveOrDefault<IAuthManager>(this)?.CurrentAuthState == AuthenticationState.NotAuthenticated ||
			    AccountUsedUp || !shouldBeConnected)
			{
				newConnectCause = FenlatecConnectCause.AutoReconnect;
				return false;
			}

			var innerServiceLocator = this.GetServiceLocator();
			var unknownWifiManager = innerServiceLocator.ResolveType<IUnknownWifiManager>();
			var serviceSettings = innerServiceLocator.ResolveType<IServiceSettings>();

			//we were already connected before this disconnect initiated, connect on unknown wifi if that option is enabled and if we are connected to wifi and if it is an unknown wifi
			if (_lastConnectCause == FenlatecConnectCause.WifiAutoReconnect &&
			    serviceSettings.ConnectOnUnknownWifi &&
			    unknownWifiManager.ConnectedToUnknownSsid)
			{
				// Logged at Error level even though this is an expected path.
				Logger.Log(AlertLevels.Error, "Auto reconnect on unknown wifi disconnect detected.");
				newConnectCause = FenlatecConnectCause.WifiAutoReconnect;
				return true;
			}

			//we were already connected before this disconnect initiated, check to see if we're setup to autoreconnect on disconnect.
			if (serviceSettings.ReconnectOnDisconnect)
			{
				Logger.Log(AlertLevels.Information, "Auto reconnect on disconnect.");
				newConnectCause = FenlatecConnectCause.AutoReconnect;
				return true;
			}

			newConnectCause = FenlatecConnectCause.AutoReconnect;
			return false;
		}
	}
}
