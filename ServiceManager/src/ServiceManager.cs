/*
 * Runs a set of ServiceCommand flags against the one Windows service named by the options.
 * RunCommands walks Options.Precedence and sends each contained command through RunCommand to an
 * operation method. Each operation logs its start and checks preconditions with Enforce methods
 * that throw. It then acts through the IServiceController, waits up to the short timeout, and
 * reports whether the service reached the expected state. The SC field is shared by all
 * operations: install and uninstall replace it, and Dispose clears it together with Options.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using Catel.IoC;

using Log;

using WelleRo.TeltaLix;
using WelleRo.Utilities;

using ServiceManager.Classes;
using ServiceManager.Enums;
using ServiceManager.Interfaces;

using static ServiceManager.Enums.ServiceCommandOperations;

namespace ServiceManager
{
    public sealed class ServiceManager : IServiceManager, IDisposable
    {
        #region Fields
        /// <summary>
        /// Controller for Options.ServiceName, created by the factory in the constructor;
        /// InstallService and UninstallService swap in a new one.
        /// </summary>
        private IServiceController SC;
        /// <summary>
        /// Supplies the service name, assembly path, timeout, allowed commands, run order and the
        /// Ignore switch; cleared by Dispose.
        /// </summary>
        private IServiceOptions Options;
        #endregion Fields

        #region Properties
        public string LogPath { get; set; }
        /// <summary>
        /// Resolved on each access, so a logger registered after construction is the one used.
        /// </summary>
        public ILogger Logger => this.GetServiceLocator().ResolveType<ILogger>();
        public bool Disposed { get; private set; }
        #endregion Properties

        #region Initialization
        public ServiceManager(IServiceOptions options)
        {
            // Init registers defaults only for types not yet in the locator, which keeps what
            // Program.Setup registered. It must run first so that the factory exists when the
            // controller is created.
            Init();
            Options = options;
            SC = this.GetServiceLocator().ResolveType<IServiceControllerFactory>().CreateServiceController(Options.ServiceName);
        }

        private void Init()
        {
            InitFileUtilities();
            InitLog();
            InitNativeMethods();
            InitServiceControllerFactory();
        }

        private void InitFileUtilities()
        {
            if (!ServiceLocator.Default.IsTypeRegistered<IFileUtilities>())
            {
                ServiceLocator.Default.RegisterInstance<IFileUtilities>(new FileUtilities());
            }
        }

        private void InitLog()
        {
            if (!ServiceLocator.Default.IsTypeRegistered<ILogger>())
            {
                ServiceLocator.Default.RegisterInstance<ILogger>(ConsoleLogger.Instance);
            }
        }

        private void InitNativeMethods()
        {
            if (!ServiceLocator.Default.IsTypeRegistered<INativeMethods>())
            {
                ServiceLocator.Default.RegisterInstance<INativeMethods>(new NativeMethods());
            }
        }

        private void InitServiceControllerFactory()
        {
            if (!ServiceLocator.Default.IsTypeRegistered<IServiceControllerFactory>())
            {
                ServiceLocator.Default.RegisterInstance<IServiceControllerFactory>(new ServiceControllerFactory());
            }
        }
        #endregion Initialization

        #region Operations
        public bool RunCommands(ServiceCommand commands)
        {
            EnforceValidCommands(commands);
            if (commands == ServiceCommand.None)
            {
                throw new ArgumentException($"Attempted to run command {commands}.");
            }
            // Stays null when no command in Precedence is contained in commands, so RunCommands
            // then returns false.
            bool? success = null;

            // Commands run in the order given by Options.Precedence, not in flag order. The result
            // is true only when every command that ran succeeded.
            foreach (var command in Options.Precedence)
            {
                if (commands.Contains(command))
                {
                    // The command call sits on the left of &&, so each contained command still
                    // runs after an earlier one failed. For example, Stop returning false and then
                    // Start returning true leaves false. Without Ignore, an exception stops the
                    // loop and leaves RunCommands.
                    success = (Options.Ignore ? TryCommand(command) : RunCommand(command)) && (success ?? true);
                }
            }
            return success == true;
        }

        private bool TryCommand(ServiceCommand command)
        {
            try
            {
                return RunCommand(command);
            }
            catch (Exception e)
            {
                // A suppressed exception counts as a failed command.
                Logger.Log(AlertLevels.Error, $"Suppressed {e} while running command {command}: {e.Message}");
                return false;
            }
        }

        private bool RunCommand(ServiceCommand command)
        {
            switch (command)
            {
                case ServiceCommand.Continue: return ContinueService();
                case ServiceCommand.Install: return InstallService();
                case ServiceCommand.Pause: return PauseService();
                case ServiceCommand.Start: return StartService();
                case ServiceCommand.Stop: return StopService();
                case ServiceCommand.Uninstall: return UninstallService();
                case ServiceCommand.EnableAutoStart: return ChangeStartMode(ServiceStartMode.Automatic);
                // Any value without its own case, Ignore among them, throws here.
                default: throw new ArgumentException($"Unrecognized ServiceCommand {command}.");
            }
        }

        public bool InstallService()
        {
            bool success = false;
            ServiceCommand op = ServiceCommand.Install;
            LogStart(op);
            EnforceNotDisposed();
            EnforceAllowed(op);
            EnforcePermissions();
            // Install is the only operation that requires the service to be absent.
            EnforceNotInstalled();
            Options.ValidateAssembly();
            // Without a LogPath, the installer log is named after the service plus "Install".
            SC.Install(Options.AssemblyPath, LogPath ?? Options.ServiceName + "Install");
            // Success is judged by querying the installation again, not by the installer call
            // itself.
            if (SC.IsInstalled())
            {
                // The fresh controller, built after the service exists, serves the later commands
                // of the same run.
                SC = this.GetServiceLocator().ResolveType<IServiceControllerFactory>().CreateServiceController(Options.ServiceName);
                success = true;
            }
            LogEnd(op, success);
            return success;
        }

        public bool StartService(string[] args = null)
        {
            ServiceCommand command = ServiceCommand.Start;
            ServiceControllerStatus outcome = ServiceControllerStatus.Running;
            LogStart(command);
            EnforceNotDisposed();
            EnforceAllowed(command);
            EnforcePermissions();
            EnforceInstalled();
            // Waits out any pending transition first; with enforce on, a timeout here throws
            // instead of only being logged.
            WaitForNotPending();
            // Starting a service that is already Running throws rather than reporting success, so
            // under Ignore it counts as a failure.
            EnforceNotAlreadyState(outcome);
            // Any other settled state, such as Paused, is rejected; ContinueService handles
            // Paused.
            EnforceState(ServiceControllerStatus.Stopped);
            if (args == null)
            {
                SC.Start();
            }
            else
            {
                SC.Start(args);
            }
            // A timeout here is only logged; the status read on the next line decides the result.
            WaitForStatus(outcome);
            bool success = SC.GetStatus() == outcome;
            LogEnd(command, success);
            return success;
        }

        public bool PauseService()
        {
            ServiceCommand command = ServiceCommand.Pause;
            ServiceControllerStatus outcome = ServiceControllerStatus.Paused;
            LogStart(command);
            EnforceNotDisposed();
            EnforceAllowed(command);
            EnforcePermissions();
            EnforceInstalled();
            WaitForNotPending();
            EnforceNotAlreadyState(outcome);
            // Pause needs Running once any pending transition has settled.
            EnforceState(ServiceControllerStatus.Running);
            SC.Pause();
            WaitForStatus(outcome);
            bool success = SC.GetStatus() == outcome;
            LogEnd(command, success);
            return success;
        }

        public bool ContinueService()
        {
            ServiceCommand command = ServiceCommand.Continue;
            ServiceControllerStatus outcome = ServiceControllerStatus.Running;
            LogStart(command);
            EnforceNotDisposed();
            EnforceAllowed(command);
            EnforcePermissions();
            EnforceInstalled();
            WaitForNotPending();
            EnforceNotAlreadyState(outcome);
            // Continue needs Paused once any pending transition has settled.
            EnforceState(ServiceControllerStatus.Paused);
            SC.Continue();
            WaitForStatus(outcome);
            bool success = SC.GetStatus() == outcome;
            LogEnd(command, success);
            return success;
        }

        public bool StopService()
        {
            ServiceCommand command = ServiceCommand.Stop;
            ServiceControllerStatus outcome = ServiceControllerStatus.Stopped;
            LogStart(command);
            EnforceNotDisposed();
            EnforceAllowed(command);
            EnforcePermissions();
            EnforceInstalled();
            // Stop skips the pending wait and the required-state check, so any status other than
            // Stopped is accepted, Paused included.
            EnforceNotAlreadyState(outcome);
            SC.Stop();
            WaitForStatus(outcome);
            bool success = SC.GetStatus() == outcome;
            LogEnd(command, success);
            return success;
        }

        public bool UninstallService()
        {
            bool success = false;
            ServiceCommand op = ServiceCommand.Uninstall;
            LogStart(op);
            EnforceNotDisposed();
            EnforceAllowed(op);
            EnforcePermissions();
            EnforceInstalled();
            //cannot be sure which assembly user wants to uninstall, so we use ServiceManager's SC instance that queries service config
            Options.AssemblyPath = this.GetServiceLocator().ResolveType<INativeMethods>().GetServiceConfiguration(SC).BinaryPathName?.Trim('"');
            // AssemblyPath was just taken from the service configuration with its surrounding
            // quotes trimmed, and it is null when the configuration has no path. It is validated
            // before the installer runs.
            Options.ValidateAssembly();
            // Without a LogPath, the installer log is named after the service plus "Uninstall".
            SC.Uninstall(Options.AssemblyPath, LogPath ?? SC.ServiceName + "Uninstall");
            if (!SC.IsInstalled())
            {
                // After a successful uninstall, a new controller is created, so that later commands
                // in the same run see the service as not installed.
                SC.Dispose();
                SC = this.GetServiceLocator().ResolveType<IServiceControllerFactory>().CreateServiceController(Options.ServiceName);
                success = true;
            }
            LogEnd(op, success);
            return success;
        }

        public bool ChangeStartMode(ServiceStartMode startMode)
        {
            ServiceCommand command = ServiceCommand.EnableAutoStart;
            LogStart(command);
            EnforceNotDisposed();
            EnforceAllowed(command);
            EnforcePermissions();
            EnforceInstalled();
            // ServiceNoChange and null arguments leave every other setting unchanged; only the start
            // type is written.
            this.GetServiceLocator().ResolveType<INativeMethods>().ChangeServiceConfiguration(SC.ServiceHandle, (int)ConfigurationOptions.ServiceNoChange, (int)startMode, (int)ConfigurationOptions.ServiceNoChange, null, null, IntPtr.Zero, null, null, null, null);
            // StartType queries the configuration again, so this compares the value actually
            // stored with the one requested.
            bool success = SC.StartType == startMode;
            // The last Win32 error is logged only on failure and only when it is nonzero.
            LogLastWindowsErrorOnFail(command, success);
            LogEnd(command, success);
            return success;
        }
        #endregion Operations

        #region Logger Operations
        private void LogToConsoleAndFile(AlertLevels level, string message)
        {
            // Skipped when the registered logger is already the console one, so a console run
            // prints each message once.
            if (!(this.GetServiceLocator().ResolveType<ILogger>() is ConsoleLogger))
            {
                ConsoleLogger.Instance.Log(level, message);
            }
            Logger.Log(level, message);
        }

        private void LogStart(string operation)
        {
            // The ?. keeps logging working after Dispose has cleared Options.
            LogToConsoleAndFile(AlertLevels.Trace, "Attempting " + operation + " on service " + Options?.ServiceName + ".");
        }

        private void LogStart(ServiceCommand command)
        {
            LogStart(command.ToString());
        }

        private void LogEnd(string operation, bool result)
        {
            LogToConsoleAndFile(AlertLevels.Trace, (result ? "SUCCESS" : "FAILURE") + ": Ending operation " + operation + " on service " + Options?.ServiceName + ".");
        }

        private void LogEnd(ServiceCommand command, bool result)
        {
            LogEnd(command.ToString(), result);
        }

        private void LogLastWindowsError(string op, bool success)
        {
            int error = Marshal.GetLastWin32Error();
            if (!success && error != 0)
            {
                LogToConsoleAndFile(AlertLevels.Error, $"Operation {op} failed, and last W32 error is of code {error}.");
            }
        }

        private void LogLastWindowsErrorOnFail(ServiceCommand op, bool result)
        {
            LogLastWindowsError(op.ToString(), result);
        }
        #endregion Logger Operations

        #region Precondition Enforcement
        private void EnforceAllowed(ServiceCommand command)
        {
            string message = $"The operation {command} is not permitted for the service ";
            // A command is allowed only when all its bits lie within Options.AllowedCommands; an
            // empty allowed set rejects every command.
            if (!command.IsCompositionOf(Options.AllowedCommands))
            {
                throw new InvalidOperationException(message + "because the operation is not allowed for the service.");
            }

            // Beyond the allowed set, Stop, Pause and Continue also need the matching capability
            // reported by the service.
            switch (command)
            {
                case ServiceCommand.Stop:
                    if (!SC.CanStop)
                    {
                        throw new InvalidOperationException(message + "because the service is not able to stop.");
                    }
                    break;
                case ServiceCommand.Pause:
                case ServiceCommand.Continue:
                    if (!SC.CanPauseAndContinue)
                    {
                        throw new InvalidOperationException(message + "because the service is not able to pause and continue.");
                    }
                    break;
                default:
                    break;
            }
        }

        private void EnforceInstalled()
        {
            EnforceNotDisposed();
            // Installation is checked by name through the native methods, not through the
            // controller's status.
            if (!SC.IsInstalled())
            {
                throw new InvalidOperationException($"Attempted to call an install-dependent command on a service not yet installed.");
            }
        }

        private void EnforceNotDisposed()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(ServiceManager), "Attempted to use a disposed ServiceManager.");
            }
        }

        private void EnforceNotInstalled()
        {
            EnforceNotDisposed();
            // Uses the same native installation query as EnforceInstalled, with the opposite
            // outcome.
            if (SC.IsInstalled())
            {
                throw new InvalidOperationException($"Service cannot already be installed.");
            }
        }

        private void EnforceNotAlreadyState(ServiceControllerStatus state)
        {
            EnforceNotDisposed();
            // GetStatus refreshes first, so this compares against the live state.
            if (SC.GetStatus() == state)
            {
                throw new InvalidOperationException($"Service state is already {state}.");
            }
        }

        private void EnforceNotPending()
        {
            if (SC.IsPending())
            {
                throw new InvalidOperationException($"Attempted to modify the service while in a pending state.");
            }
        }

        private void EnforcePermissions()
        {
            EnforceNotDisposed();
            // Elevation is checked for the running process, not for the service.
            if (!SC.IsElevated())
            {
                throw new UnauthorizedAccessException($"The running program does not have the necessary permissions.");
            }
        }

        private void EnforceState(ServiceControllerStatus state)
        {
            // Unlike EnforceNotAlreadyState, this does not check disposal; its callers run
            // EnforceNotDisposed earlier.
            if (SC.GetStatus() != state)
            {
                throw new InvalidOperationException($"The service must be in state {state}.");
            }
        }

        private void EnforceValidCommands(ServiceCommand commandSet)
        {
            // IsValid rejects bits outside the defined commands; None passes that check and is
            // rejected separately below.
            if (!commandSet.IsValid())
            {
                throw new ArgumentException($"The specified ServiceCommand code {commandSet} is not a valid ServiceCommand code.");
            }
            if (commandSet == ServiceCommand.None)
            {
                throw new ArgumentException($"The command {ServiceCommand.None} is not valid as an operation.");
            }
        }
        #endregion Precondition Enforcement

        #region Wait Operations
        public void WaitForStatus(ServiceControllerStatus status, bool throwTimeout = false)
        {
            EnforceNotDisposed();
            try
            {
                // Waits at most Options.ShortTimeout; only the service-process TimeoutException is
                // caught, and other errors propagate.
                SC.WaitForStatus(status, Options.ShortTimeout);
            }
            catch (System.ServiceProcess.TimeoutException e)
            {
                Logger.Log(AlertLevels.Error, $"Caught timeout when waiting for status on service {SC.ServiceName}: {e}.");
                if (throwTimeout)
                {
                    throw;
                }
            }
        }

        public void WaitForNotPending(bool enforce = true)
        {
            // Each pending state is mapped to the state it settles in; a settled status returns at
            // once without waiting.
            switch (SC.GetStatus())
            {
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.ContinuePending:
                    WaitForStatus(ServiceControllerStatus.Running, enforce);
                    break;
                case ServiceControllerStatus.PausePending:
                    WaitForStatus(ServiceControllerStatus.Paused, enforce);
                    break;
                case ServiceControllerStatus.StopPending:
                    WaitForStatus(ServiceControllerStatus.Stopped, enforce);
                    break;
                default:
                    break;
            }
        }
        #endregion Wait Operations

        #region IDisposable Support
        public void Dispose()
        {
            // Calls after the first do nothing, and setting Disposed makes each operation's
            // EnforceNotDisposed throw.
            if(!Disposed)
            {
                if(SC != null)
                {
                    SC.Dispose();
                }
                SC = null;
                Options = null;
                Disposed = true;
            }
        }
        #endregion IDisposable Support
    }
}
