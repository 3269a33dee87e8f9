namespace WelleRo.Utilities.Diagnostics.Tests
{
    /// <summary>
    /// What the UI asks of the automatic troubleshooting.
    /// </summary>
    public enum Request
    {
        Start,
        Cancel,
        ResetCancel,
        LogFile,
        Passive,
        DisconnectVPN
    }
}
