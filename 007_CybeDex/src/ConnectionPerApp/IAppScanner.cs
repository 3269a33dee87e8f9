using System.Windows.Media;
using System.Collections.Generic;

namespace CybeDex.ConnectionPerApp
{
	public interface IAppScanner
	{
		/// <summary>
		/// Keyed by application. Each entry holds the publisher, every exe path found and an icon.
		/// Icons are loaded only when includeAppsIcon is true.
		/// </summary>
		Dictionary<string, (string Publisher, HashSet<string> ExePath, ImageSource ExeIcon)> GetApplications(bool includeAppsIcon);
	}
}
