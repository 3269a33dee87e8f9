/*
 * Entry point: reads an optional log path from the second argument and registers shared services
 * in the default service locator. It then parses the arguments and runs the parsed commands
 * through one ServiceManager. It returns 0 only when RunCommands reports success; a false result
 * or any exception gives -1. Every path ends with a three-second pause before returning.
 */
using System;
using System.Threading;

using Catel.IoC;

using Log;

using WelleRo.TeltaLix;
using WelleRo.Utilities;

using ServiceManager;
using ServiceManager.Classes;
using ServiceManager.Interfaces;

namespace ServiceManager
{
    internal sealed class Program
    {
        private static int Main(string[] args)
        {
            int exitCode = -1;
            try
            {
                // Read before parsing, so the logger is set up before Parse logs the arguments.
                string logPath = args.Length > 1 ? args[1] : null;
                Setup(logPath);
                var parser = new ArgumentParser();
                var arguments = parser.Parse(args);
                using (var serviceManager = new ServiceManager(arguments.Options))
                {
                    serviceManager.LogPath = logPath;
                    exitCode = serviceManager.RunCommands(arguments.Commands) ? 0 : -1;
                }
            }
            catch (Exception e)
            {
                // Reported both through the registered logger and directly on the console.
                ServiceLocator.Default.ResolveType<ILogger>().Log(AlertLevels.Error, $"ServiceManager exiting after exception {e}: {e.Message}");
                ConsoleLogger.Instance.Log(AlertLevels.Fatal, "Failed to modify the service: " + e.Message + ". Exiting the ServiceManager utility.");
                exitCode = -1;
            }
            ConsoleLogger.Instance.Log(AlertLevels.Trace, exitCode == 0 ? "Changes successfully completed. Exiting..." : "Exiting utility after failure...");
            Thread.Sleep(TimeSpan.FromSeconds(3));
            return exitCode;
        }
        public static void Setup(string logPath)
        {
            ServiceLocator.Default.RegisterInstance<IFileUtilities>(new FileUtilities());
            ServiceLocator.Default.RegisterInstance<IInformation>(new Information());
            // This ILogger registration is replaced by InitializeLog at the end of Setup.
            ServiceLocator.Default.RegisterInstance<ILogger>(FileLogger.Instance);
            ServiceLocator.Default.RegisterInstance<IServiceControllerFactory>(new ServiceControllerFactory());
            ServiceControlManagerSetting.Apply();
            InitializeLog(logPath);
        }
        private static void InitializeLog(string logPath)
        {
            ILogger currentLog;

            // A null or empty path selects the console logger; otherwise the file logger is
            // configured for that path.
            if (string.IsNullOrEmpty(logPath))
            {
                currentLog = ConsoleLogger.Instance;
            }
            else
            {
                FileLogger.Configure(logPath, 0, 10485760L);
                currentLog = FileLogger.Instance;
            }

            ServiceLocator.Default.RegisterInstance<ILogger>(currentLog);
        }
    }
}
