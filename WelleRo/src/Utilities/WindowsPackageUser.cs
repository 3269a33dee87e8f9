namespace WelleRo.Utilities
{
    /// <summary>
    /// Class representing a <see cref="Windows.System.User"/> object within an application.
    /// </summary>
    public class WindowsPackageUser : IWindowsPackageUser
    {
        /// <summary>
        /// Gets or sets the safe identifier for a <see cref="Windows.System.User"/> object.
        /// </summary>
        public string UserSecurityId { get; set; }
    }
}
