/*
 * Declares a notifications toggle and the chosen notification preference.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace DrasaVo.ViewModels.Customize.Notifications
{
    public interface INotificationsViewModel
    {
        bool IsEnabled { get; set; }
        NotificationPreferenceEnum NotificationsPreference { get; set; }
    }
}
