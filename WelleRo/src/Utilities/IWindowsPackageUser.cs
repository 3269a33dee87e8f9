namespace WelleRo.Utilities
{
    /// <summary>
    /// A user that Windows app packages are installed for.
    /// </summary>
    public interface IWindowsPackageUser
    {
        string UserSecurityId { get; set; }
    }
}
