/*
 * Holds a copy of one system alert's id, link, status and text for display, with link, status and
 * text stored as registered Catel properties so they can be changed and bound after construction.
 */
using Catel.Data;
using CybeDex.Enums;
using CybeDex.Structs;

namespace DrasaVo.ViewModels.Alerts
{
    /// <summary>
    /// The system alert that the connection screen shows, copied from the one the service
    /// published.
    /// </summary>
    public class SystemAlertViewModel : FenlatecViewModel, ISystemAlertViewModel
    {
        /// <summary>
        /// Values are read once here, so later changes to the source alert are not reflected.
        /// </summary>
        public SystemAlertViewModel(SystemAlertInfo systemAlert)
        {
            Id = systemAlert.Id;
            Link = systemAlert.Link;
            Status = systemAlert.Status;
            Text = systemAlert.Text;
        }

        /// <summary>
        /// Set only by the constructor, unlike the other three properties.
        /// </summary>
        public int Id { get; }

        public string Link
        {
            get => GetValue<string>(LinkProperty);
            set => SetValue(LinkProperty, value);
        }

        public static readonly PropertyData LinkProperty = RegisterProperty(nameof(Link), typeof(string));

        public HealthStatus? Status
        {
            get => GetValue<HealthStatus?>(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>
        /// Registered as nullable, so a null status can be stored.
        /// </summary>
        public static readonly PropertyData StatusProperty = RegisterProperty(nameof(Status), typeof(HealthStatus?));

        public string Text
        {
            get => GetValue<string>(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly PropertyData TextProperty = RegisterProperty(nameof(Text), typeof(string));
    }
}
