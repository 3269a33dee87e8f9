using System.IO;
using System.Reflection;
using Catel.IoC;
using WelleRo.TeltaLix;

namespace CybeDex.Classes {
    /// <summary>
    /// Log file locations shared by the app. The static fields are set when the class is first
    /// used.
    /// </summary>
    public static class VelneLorCommon {

        #region Public Properties 

        public static readonly string ApplicationAssemblyPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
        /// <summary>
        /// Rooted in the shared application data folder, so every user on the machine gets the same
        /// Logs directory.
        /// </summary>
        public static readonly string ConnectionLogPath = Path.Combine(
            ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "VelneLorConnection.log" );

        public static readonly string ServiceLogPath = Path.Combine(
            ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "QuaveVia.log" );

        /// <summary>
        /// Unlike the other logs, this one sits next to the executing assembly.
        /// </summary>
        public static readonly string OpenVPNLogPath = Path.Combine(
            ApplicationAssemblyPath, "openvpn.log" );

        public static readonly string TroubleshootingDiagnosticsLogPath = Path.Combine(
            ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs", "TroubleshootTesting.log" );

        #endregion Public Properties 

        #region .Ctor

        /// <summary>
        /// Registers a default IInformation only when none is registered, so an instance registered
        /// earlier is kept.
        /// </summary>
        static VelneLorCommon()
        {
            if ( !ServiceLocator.Default.IsTypeRegistered<IInformation>() ) {
                ServiceLocator.Default.RegisterInstance( typeof( IInformation ), new Information() );
            }
        }

        #endregion .Ctor
        
    }

}
