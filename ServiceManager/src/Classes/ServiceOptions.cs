/*
 * Holds the settings for managing the service: its name, the path of the executable to install,
 * which commands may run and in what order, and two timeouts. The constructor builds the assembly
 * path from the running application's directory and completes the precedence order, so it relies
 * on IInformation and IFileUtilities already being registered with the service locator.
 * ValidateAssembly logs the path and then requires the file to exist.
 */
using System;
using System.IO;
using System.Linq;
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using ServiceManager.Enums;
using ServiceManager.Interfaces;

namespace ServiceManager.Classes {
    public class ServiceOptions : IServiceOptions {
        public string ServiceName { get; set; } = "VelneLor";

        public string AssemblyPath { get; set; }

        public bool Ignore { get; set; } = false;

        /// <summary>
        /// Pause and Continue are not in the default allowed list, although they appear in the
        /// default precedence.
        /// </summary>
        public ServiceCommand[] AllowedCommands { get; set; } =
        {
            ServiceCommand.None, ServiceCommand.Install, ServiceCommand.Start, ServiceCommand.Stop,
            ServiceCommand.Uninstall, ServiceCommand.EnableAutoStart
        };

        public ServiceCommand[] Precedence { get; set; } =
        {
            ServiceCommand.Uninstall, ServiceCommand.Install, ServiceCommand.Start,
            ServiceCommand.Pause, ServiceCommand.Continue, ServiceCommand.Stop
        };

        public TimeSpan ShortTimeout { get; set; } = TimeSpan.FromSeconds(value: 20);
        public TimeSpan LongTimeout { get; set; } = TimeSpan.FromSeconds(value: 45);

        public ServiceOptions()
        {
            var execPath = this.GetServiceLocator().ResolveType<IInformation>().ApplicationPath;
            var execDir = this.GetServiceLocator().ResolveType<IFileUtilities>().GetDirectoryName(execPath);
            AssemblyPath = this.GetServiceLocator().ResolveType<IFileUtilities>().Combine(execDir, "QuaveVia.exe");

            // Union keeps the listed order and appends any command from AllCommands that is not
            // listed yet. None and Ignore are then removed, so neither can be scheduled.
            Precedence = Precedence.Union(ServiceCommandOperations.AllCommands).Except(new[]{ServiceCommand.None, ServiceCommand.Ignore}).ToArray();
        }

        public void ValidateAssemblyPath()
        {
            // If the registered logger is not the console logger, the message is also written to
            // the console, so it appears there in either case.
            if (!(this.GetServiceLocator().ResolveType<ILogger>() is ConsoleLogger))
            {
                ConsoleLogger.Instance.Log(AlertLevels.Debug, $"Validating assembly path `{AssemblyPath}`");
            }
            this.GetServiceLocator().ResolveType<ILogger>().Log(AlertLevels.Debug, $"Validating assembly path `{AssemblyPath}`");
            var fi = new FileInfo(AssemblyPath);
        }

        public void ValidateAssembly()
        {
            this.ValidateAssemblyPath();
            // Throws FileNotFoundException when the file is missing, after the path has been
            // logged.
            if (!this.GetServiceLocator().ResolveType<IFileUtilities>().FileExists(AssemblyPath))
            {
                throw new FileNotFoundException($"The specified service assembly {AssemblyPath} could not be found.");
            }
        }
    }
}
