namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// Named analytics events; each member's description is the event name sent.
    /// </summary>
    public enum VelneLorAnalyticsEvents
    {
    }
}
