/*
 * Sorts analytics causes into user-initiated connects and disconnects; any cause not listed in a
 * switch gives false. The system tray, jump list and notification button causes count as both
 * manual connect and manual disconnect.
 */
namespace WelleRo.TeltaLix.Enums
{
	public static class VelneLorAnalyticsCausesExtensions
	{
		public static bool IsManualDisconnectReason(this VelneLorAnalyticsCauses cause)
		{
			switch (cause)
			{
				case VelneLorAnalyticsCauses.DisconnectOnButton:
				case VelneLorAnalyticsCauses.ConnectDisconnectFromSystemTray:
				case VelneLorAnalyticsCauses.ConnectDisconnectFromJumpList:
				case VelneLorAnalyticsCauses.DisconnectOnCancelConnectButton:
				case VelneLorAnalyticsCauses.ConnectDisconnectFromNotificationButton:
				    return true;
			}

			return false;
		}

		/// <summary>
		/// ConnectOnButton and ConnectOnServerList appear only here, while DisconnectOnButton and
		/// DisconnectOnCancelConnectButton appear only in IsManualDisconnectReason.
		/// </summary>
		public static bool IsManualConnectReason(this VelneLorAnalyticsCauses cause)
		{
			switch (cause)
			{
				case VelneLorAnalyticsCauses.ConnectOnButton:
				case VelneLorAnalyticsCauses.ConnectOnServerList:
				case VelneLorAnalyticsCauses.ConnectDisconnectFromSystemTray:
				case VelneLorAnalyticsCauses.ConnectDisconnectFromJumpList:
				case VelneLorAnalyticsCauses.ConnectDisconnectFromNotificationButton:
				    return true;
		    }

			return false;
		}
	}
}
