/*
 * Treats ServiceCommand as a bit-flag set: CombineWith ORs values together, Exclude clears bits,
 * and IsCompositionOf checks that one set has no bits outside another. A value is valid when it
 * has no bits outside the union of all defined values, and Parse and RequiresInstall check this
 * before using a value.
 */
using System;
using System.Linq;

namespace ServiceManager.Enums
{
    public static class ServiceCommandOperations
    {
        #region Utility
        public static string ToNumericString(this ServiceCommand command)
        {
            return ((int)command).ToString();
        }

        public static ServiceCommand Parse(string code)
        {
            // Enum.TryParse succeeds for undefined numbers too, so the Validate call that follows
            // is what rejects stray bits.
            if (!Enum.TryParse(code, out ServiceCommand command))
            {
                throw new ArgumentException($"Could not parse {code} as {nameof(ServiceCommand)}.");
            }
            Validate(command);
            return command;
        }

        public static ServiceCommand[] AllCommands { get; }
            = (ServiceCommand[])Enum.GetValues(typeof(ServiceCommand));

        public static ServiceCommand AllCommandsCode { get; }
            = ServiceCommand.None.CombineWith(AllCommands);

        public static ServiceCommand[] InstallIndependentCommands { get; }
            = new ServiceCommand[] { ServiceCommand.None, ServiceCommand.Ignore, ServiceCommand.Install };
        #endregion Utility

        #region Composition
        public static bool RequiresInstall(this ServiceCommand command)
        {
            Validate(command);
            // True when any bit lies outside None, Ignore and Install; for example, Install
            // combined with Start gives true.
            return !command.IsCompositionOf(InstallIndependentCommands);
        }

        public static bool IsCompositionOf(this ServiceCommand commands, params ServiceCommand[] commandSet)
        {
            if (commandSet == null || commandSet.Length < 1)
            {
                return false;
            }
            // Example: Start|Stop against {Start, Stop, Install}: big and small are both
            // Start|Stop|Install, so the exclusion leaves None and the result is true. A command
            // with a bit outside the set keeps that bit after the exclusion and gives false.
            var big = commands.CombineWith(commandSet);
            var small = commandSet[0].CombineWith(commandSet);
            return big.Exclude(small) == ServiceCommand.None;
        }

        public static ServiceCommand CombineWith(this ServiceCommand command, params ServiceCommand[] commands)
        {
            ServiceCommand result = command;
            foreach (var cmd in commands)
            {
                result |= cmd;
            }
            return result;
        }

        public static bool Contains(this ServiceCommand commandSet, ServiceCommand command)
        {
            return (commandSet & command) == command;
        }

        public static ServiceCommand Exclude(this ServiceCommand commandSet, ServiceCommand exclusion)
        {
            // Keeps every bit of commandSet that is not set in exclusion.
            return (ServiceCommand)((int)commandSet & ~(int)exclusion);
        }

        public static bool IsValid(this ServiceCommand commands)
        {
            return commands.IsCompositionOf(AllCommands);
        }

        private static void Validate(params ServiceCommand[] commands)
        {
            if (commands.Any(cmd => !cmd.IsValid()))
            {
                throw new ArgumentException($"Command validation failed: a given command is not a valid {nameof(ServiceCommand)}.");
            }
        }
        #endregion Composition
    }
}
