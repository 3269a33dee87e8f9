namespace WelleRo.Utilities.Diagnostics
{
    /// <summary>
    /// The state of a diagnostic test or of a troubleshooting run. Unknown is the default, so a
    /// test that has not run reports it.
    /// </summary>
    public enum Status
    {
        Unknown,
        Initial,
        Needed,
        InProgress,
        Completed,
        Succeeded,
        Failed,
        Canceled,
        Connected,
        Unexpected
    }
}
