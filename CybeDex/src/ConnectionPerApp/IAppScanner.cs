using System.Windows.Media;
using System.Collections.Generic;

namespace CybeDex.ConnectionPerApp
{
	public interface IAppScanner
	{
		/// <summary>
		/// Keyed by application. Each entry holds the display name, every exe path found and an
		/// icon (a WPF ImageSource). Icons are loaded only when includeAppsIcon is true.
		/// </summary>
		Dictionary<string, (string appDisplayName, HashSet<string> appExecutables, object appIcon)> GetApplications(bool includeAppsIcon = false);
	}
}
