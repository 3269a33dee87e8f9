using System.IO;
using System.Reflection;
using Catel.IoC;
using WelleRo.TeltaLix;

namespace CybeDex.Classes
{
    /// <summary>
    /// Shared file locations for logs and the install folder, fixed once when the type is first
    /// touched.
    /// </summary>
    public static class VelneLorCommon
    {
        public static readonly string ApplicationAssemblyPath;
        public static readonly string ConnectionLogPath;
        public static readonly string ServiceLogPath;
        public static readonly string OpenVPNLogPath;

        static VelneLorCommon()
        {
            // Registering a default IInformation first lets the paths below resolve even when no
            // host has set one up; an existing registration is kept.
            if (!ServiceLocator.Default.IsTypeRegistered<IInformation>())
            {
                ServiceLocator.Default.RegisterInstance(typeof(IInformation), new Information());
            }

            // Directory of this assembly, so openvpn.log sits beside the binaries rather than
            // under common application data.
            ApplicationAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            ConnectionLogPath = Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "VelneLorConnection.log");
            ServiceLogPath = Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "QuaveVia.log");
            OpenVPNLogPath = Path.Combine(ApplicationAssemblyPath, "openvpn.log");
        }
    }
}
