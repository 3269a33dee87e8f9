// Stand-in for Hardcodet's WPF tray icon (not served by any registry): the served fork
// H.NotifyIcon.Wpf does the work under the name the UI uses.

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The icon in the notification area, with its context menu and data context. Like Hardcodet's
    /// control, it makes its icon when it is made, also where it is only a resource that is never
    /// loaded (the fork waits for Loaded); the window is left as it is (no efficiency mode).
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(false);
        }
    }
}
