namespace WelleRo.Utilities
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// Finds drivers among the services that Windows registers for them, and installs Wintun with
    /// the system's driver tool from the copy that ships beside the application.
    /// </summary>
    public class DriverUtilities : IDriverUtilities
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const string WintunDriverName = "wintun";

        public bool CheckDriverIsInstalled(string name)
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                return services?.GetSubKeyNames().Any(service => service.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) ?? false;
            }
        }

        public bool CheckDriverForWireGuardIsInstalled()
        {
            return CheckDriverIsInstalled(WintunDriverName);
        }

        /// <summary>
        /// Throws when the driver tool cannot be started or reports a failure.
        /// </summary>
        public void InstallWintun(string appPath)
        {
            var infPath = Path.Combine(Path.GetDirectoryName(appPath), WintunDriverName, WintunDriverName + ".inf");
            var startInfo = new ProcessStartInfo("pnputil", $"/add-driver \"{infPath}\" /install");
            startInfo.HideConsoleWindow();
            using (var process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Installing {infPath} failed with exit code {process.ExitCode}");
                }
            }
        }
    }
}
