/*
 * Turns raw command-line arguments into an ArgumentContainer: the first argument becomes a
 * ServiceCommand and an optional second one becomes the log path. Validate runs before parsing,
 * and ServiceCommandOperations.Parse then also rejects flag bits outside the defined commands.
 */
using System;
using System.Linq;

using Catel.IoC;

using Log;

using WelleRo.Utilities;

using ServiceManager.Enums;
using ServiceManager.Interfaces;

namespace ServiceManager.Classes
{
    public class ArgumentContainer
    {
        public ServiceOptions Options { get; set; }
        public ServiceCommand Commands { get; set; }
        public string LogPath { get; set; }
    }

    public class ArgumentParser : IArgumentParser
    {
        public ArgumentContainer Parse(params string[] args)
        {
            this.GetServiceLocator().ResolveType<ILogger>().Log(AlertLevels.Trace, $"Parsing arguments: \n\t{string.Join(",\n\t", args)}.");
            Validate(args);
            var command = ServiceCommandOperations.Parse(args[0]);
            var options = new ServiceOptions(); // do not set the assembly path here, since it must be obtained implicitly for uninstaller
            // With only one argument, LogPath is null.
            var logPath = args.Length > 1 ? args[1] : null;
            return new ArgumentContainer() { Commands = command, Options = options, LogPath = logPath };
        }

        public void Validate(params string[] args)
        {
            // Enum.TryParse accepts a name, a number or comma-separated names, so one argument can
            // carry several flags, such as "Stop, Start".
            if (args == null || args.Length == 0 || args.Length > 2 || !Enum.TryParse(args[0], out ServiceCommand command))
            {
                if (args.Length == 0)
                {
                    throw new ArgumentException("No arguments were passed to the program.");
                }
                throw new ArgumentException("The arguments passed to the program were not valid options for the Service Manager.");
            }
        }
    }
}
