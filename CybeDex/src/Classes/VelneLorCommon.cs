/*
 * Computes the log file paths and the assembly directory once, when the class is first used. The
 * static constructor first registers a default Information instance if no IInformation is
 * registered, because the paths after it resolve IInformation for its common application data
 * folder. The connection, service and troubleshooting logs sit under that folder's Logs subfolder,
 * and the OpenVPN log sits beside the executing assembly.
 */
using System.IO;
using System.Reflection;
using Catel.IoC;
using WelleRo.TeltaLix;

namespace CybeDex.Classes {
    public static class VelneLorCommon {

        #region Public Properties 

        public static readonly string ApplicationAssemblyPath;
        public static readonly string ConnectionLogPath;

        public static readonly string ServiceLogPath;

        public static readonly string OpenVPNLogPath;

        public static readonly string TroubleshootingDiagnosticsLogPath;

        #endregion Public Properties 

        #region .Ctor

        static VelneLorCommon()
        {
            if ( !ServiceLocator.Default.IsTypeRegistered<IInformation>() ) {
                ServiceLocator.Default.RegisterInstance( typeof( IInformation ), new Information() );
            }

            ApplicationAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // For example, this gives <CommonApplicationDataFolder>\Logs\VelneLorConnection.log.
            ConnectionLogPath = Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "VelneLorConnection.log");
            ServiceLogPath = Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "QuaveVia.log");
            OpenVPNLogPath = Path.Combine(ApplicationAssemblyPath, "openvpn.log");
            TroubleshootingDiagnosticsLogPath = Path.Combine(
                ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "TroubleshootTesting.log" );
        }

        #endregion .Ctor
        
    }

}
