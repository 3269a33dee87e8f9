using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace QuaveVia
{
    /// <summary>
    /// What ServiceManager's install runs (through InstallUtil's installer): the service
    /// "VelneLor", run as the local system account and started by hand until EnableAutoStart.
    /// </summary>
    [RunInstaller(true)]
    public class VelneLorServiceInstaller : Installer
    {
        public VelneLorServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = VelneLorService.VelneLorServiceName,
                DisplayName = VelneLorService.VelneLorServiceName,
                StartType = ServiceStartMode.Manual
            });
        }
    }
}
