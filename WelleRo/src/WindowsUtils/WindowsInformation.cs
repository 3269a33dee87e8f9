using System;

namespace WelleRo.WindowsUtils
{
    /// <summary>
    /// On Windows the name and build that <see cref="WelleRo.Windows.Information"/> reads from the
    /// system; elsewhere the runtime's own description of the system.
    /// </summary>
    public class WindowsInformation : IWindowsInformation
    {
        public string VersionString => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? WelleRo.Windows.Information.VersionString
            : Environment.OSVersion.VersionString;
    }
}
