// Stand-in for the Windows service control manager (advapi32, and InstallUtil's
// ManagedInstallerClass, which Mono does not implement): configuration, installation and the
// privilege check, on the services kept by InstalledService.
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;

using ServiceManager.Interfaces;
using ServiceManager.Structs;

namespace ServiceControlManager
{
    public class NativeMethods : INativeMethods
    {
        /// <summary>ERROR_SERVICE_DOES_NOT_EXIST</summary>
        private const int ServiceDoesNotExist = 1060;

        private int lastError;

        public void ChangeServiceConfiguration(SafeHandle hService, int serviceType, int startType, int errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password, string displayName)
        {
            // Of these arguments only the start type and the program path are kept; the service
            // type, error control, load order group, dependencies, account, password and display
            // name are ignored, though ChangeServiceConfig would apply them.
            var service = Find(((ServiceHandle)hService).ServiceName);
            // -1 leaves a value unchanged, as null does a string.
            if (startType != -1)
            {
                service.StartType = (ServiceStartMode)startType;
            }
            service.BinaryPathName = binaryPathName ?? service.BinaryPathName;
            service.Save();
        }

        public ServiceConfiguration GetServiceConfiguration(IServiceController controller)
        {
            var service = Find(controller.ServiceName);
            // The type is always own process and the display name is the service name, where
            // Windows returns the configured values.
            return new ServiceConfiguration
            {
                ServiceType = (int)ServiceType.Win32OwnProcess,
                StartType = (int)service.StartType,
                BinaryPathName = "\"" + service.BinaryPathName + "\"",
                DisplayName = service.Name
            };
        }

        public int GetLastW32Error()
        {
            return lastError;
        }

        /// <summary>
        /// Mono counts root as an administrator.
        /// </summary>
        public bool InPrviligedMode()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public bool IsInstalled(string name)
        {
            return InstalledService.Find(name) != null;
        }

        /// <summary>
        /// Takes InstallUtil's arguments, [/u] path /LogFile=file, and installs or uninstalls the
        /// services named by the ServiceInstallers of the assembly's [RunInstaller(true)]
        /// installers; uninstalling stops a running service first.
        /// </summary>
        public void CallInstaller(params string[] args)
        {
            var uninstall = args.Contains("/u");
            var path = args.First(arg => arg != "/u" && !arg.StartsWith("/LogFile="));
            var logFile = args.FirstOrDefault(arg => arg.StartsWith("/LogFile="))?.Substring("/LogFile=".Length).Trim('"');
            // Only each ServiceInstaller's name and start type are read; no installer's own
            // Install or Uninstall code runs, as it would under InstallUtil.
            foreach (var installer in ServiceInstallers(path))
            {
                var service = new InstalledService { Name = installer.ServiceName, BinaryPathName = path, StartType = installer.StartType };
                if (uninstall)
                {
                    var controller = new ServiceController { ServiceName = service.Name };
                    if (controller.CanStop)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    service.Remove();
                }
                else
                {
                    service.Save();
                }
                if (!string.IsNullOrEmpty(logFile))
                {
                    File.AppendAllText(logFile, $"{(uninstall ? "Uninstalled" : "Installed")} service {service.Name} of {path}.{Environment.NewLine}");
                }
            }
        }

        private static ServiceInstaller[] ServiceInstallers(string path)
        {
            return Assembly.LoadFrom(path).GetTypes()
                .Where(type => typeof(Installer).IsAssignableFrom(type) && type.GetCustomAttributes<RunInstallerAttribute>().Any(attribute => attribute.RunInstaller))
                .SelectMany(type => ((Installer)Activator.CreateInstance(type)).Installers.OfType<ServiceInstaller>())
                .ToArray();
        }

        private InstalledService Find(string name)
        {
            var service = InstalledService.Find(name);
            if (service == null)
            {
                lastError = ServiceDoesNotExist;
                throw new Win32Exception(ServiceDoesNotExist, $"Service {name} does not exist.");
            }
            return service;
        }
    }
}
