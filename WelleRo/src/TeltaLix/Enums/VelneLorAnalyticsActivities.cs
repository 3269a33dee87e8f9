namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// Activities recorded with their cause; each member's description is the text sent.
    /// </summary>
    public enum VelneLorAnalyticsActivities
    {
    }
}
