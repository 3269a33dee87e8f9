using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// The system-wide notice the backend publishes, with a link and the health it reports.
    /// </summary>
    public interface IVpnSystemAlert
    {
        int Id { get; }
        string Text { get; }
        string Link { get; }
        HealthStatus Status { get; }
    }
}
