// Stand-in for Hardcodet's WPF tray icon (not served by any registry): the served fork
// H.NotifyIcon.Wpf does the work under the name the UI uses.

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The icon in the notification area, with its context menu and data context.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
