namespace WelleRo.WindowsUtils
{
    /// <summary>
    /// The operating system's description for support requests.
    /// </summary>
    public interface IWindowsInformation
    {
        string VersionString { get; }
    }
}
