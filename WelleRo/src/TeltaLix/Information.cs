using WelleRo.TeltaLix.Enums;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// Application information read from the running program's assembly.
    /// </summary>
    public class Information : IInformation
    {
        private readonly Assembly _assembly = Assembly.GetEntryAssembly() ?? typeof(Information).Assembly;

        public Version3 ApplicationVersion
        {
            get
            {
                var version = _assembly.GetName().Version;
                return new Version3(version.Major, version.Minor, version.Build);
            }
        }

        public string ApplicationBuildNumber => _assembly.GetName().Version.Revision.ToString();

        /// <summary>
        /// A release build shows its version alone, any other its version and mode, for example
        /// "1.2.3 Beta".
        /// </summary>
        public string ApplicationVersionWithReleaseMode => CurrentReleaseMode == ReleaseMode.Release
            ? ApplicationVersion.ToString()
            : $"{ApplicationVersion} {CurrentReleaseMode}";

        public string AssemblyName => _assembly.GetName().Name;

        public string ApplicationPath => _assembly.Location;

        public string ProductName => "VelneLor";

        /// <summary>
        /// In the machine's common application data folder, or in the folder that the setting
        /// COMMON_APPLICATION_DATA (an environment variable, so the programs one starts see it too)
        /// names in its place.
        /// </summary>
        public string CommonApplicationDataFolder => Path.Combine(Environment.GetEnvironmentVariable("COMMON_APPLICATION_DATA") is string folder && folder != ""
            ? folder : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);

        public string LocalApplicationDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);

        public string ApplicationDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);

        /// <summary>
        /// Only the user name goes into the text; the password is never written out.
        /// </summary>
        public string GFUserAgent(string username, SecureString password, string applicationName = null)
        {
            return $"{applicationName ?? ProductName}/{ApplicationVersionWithReleaseMode} ({Environment.OSVersion.VersionString}; {username})";
        }

        public ReleaseMode CurrentReleaseMode
        {
            get
            {
                var informationalVersion = _assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
                var suffix = informationalVersion?.Split(new[] { '-' }, 2).Skip(1).FirstOrDefault();
                return Enum.TryParse(suffix, true, out ReleaseMode mode) ? mode : ReleaseMode.Release;
            }
        }

        public string ApplicationUserAgent => $"{ProductName}/{ApplicationVersionWithReleaseMode} ({Environment.OSVersion.VersionString})";
    }
}
