/*
 * Runs ServiceManager.exe with comma-separated commands such as "Install,Start" through the host's
 * Run, then checks the service named VelneLor through InstalledService.Find. The constructor adds
 * two settings to the host's environment and copies every host setting into this process. Dispose
 * undoes this in order: it uninstalls any service still registered, clears the copied variables,
 * and then disposes the host, which stops the service and deletes the folder. Each test builds a
 * new instance, so each gets its own pipe and folder.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using Catel.IoC;
using global::ServiceManager.Classes;
using ServiceControlManager;
using Tests.QuaveVia;
using WelleRo.TeltaLix;
using Xunit;

namespace Tests.ServiceManager
{
    /// <summary>
    /// ServiceManager.exe's commands on the service beside it (QuaveVia.exe), through the stand-in
    /// service control manager. The settings are set in this process too, so that what it starts
    /// (ServiceRepair's ServiceManager.exe, and the service) keeps to this test's state, pipe and
    /// data folder.
    /// </summary>
    public class ServiceCommandTests : IDisposable
    {
        private readonly ServiceHost _host = new ServiceHost();

        public ServiceCommandTests()
        {
            _host.Environment["SERVICE_CONTROL_MANAGER"] = "ServiceControlManager";
            _host.Environment["SERVICE_CONTROL_MANAGER_STATE"] = _host.Folder;
            // Run passes these settings only to the processes it starts. Code running in this
            // process needs them too: InstalledService.Find, ServiceRepair, and anything those
            // start.
            foreach (var variable in _host.Environment)
            {
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
        }

        public void Dispose()
        {
            if (Service != null)
            {
                ServiceManager("Uninstall");
            }
            foreach (var variable in _host.Environment)
            {
                // Setting a variable to null removes it, so the next test in this process does not
                // inherit this test's pipe or folder.
                Environment.SetEnvironmentVariable(variable.Key, null);
            }
            _host.Dispose();
        }

        /// <summary>
        /// The service is looked up again on each read and is null once uninstalled.
        /// </summary>
        private static InstalledService Service => InstalledService.Find("VelneLor");

        private void ServiceManager(string commands)
        {
            var (exitCode, output) = _host.Run("ServiceManager.exe", commands);
            // ServiceManager.exe's output becomes the failure message.
            Assert.True(exitCode == 0, output);
        }

        private Task ServiceAnswers()
        {
            // Connect retries until the pipe answers or Timeout passes. A Stopped status ends the
            // retrying early, and that reason goes into the exception.
            return _host.Connect(() => Service.Status == ServiceControllerStatus.Stopped ? "the service stopped" : null);
        }

        [Fact]
        public void Install_adds_the_stopped_service_to_start_by_hand()
        {
            ServiceManager("Install");

            Assert.Equal(ServiceControllerStatus.Stopped, Service.Status);
            Assert.Equal(ServiceStartMode.Manual, Service.StartType);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaveVia.exe"), Service.BinaryPathName);
        }

        [Fact]
        public async Task Start_runs_the_service_which_answers_on_its_pipe()
        {
            ServiceManager("Install,Start");

            Assert.Equal(ServiceControllerStatus.Running, Service.Status);
            await ServiceAnswers();
        }

        [Fact]
        public void Stop_stops_the_running_service()
        {
            ServiceManager("Install,Start");

            ServiceManager("Stop");

            Assert.Equal(ServiceControllerStatus.Stopped, Service.Status);
        }

        [Fact]
        public void EnableAutoStart_makes_the_service_start_automatically()
        {
            ServiceManager("Install");

            ServiceManager("EnableAutoStart");

            Assert.Equal(ServiceStartMode.Automatic, Service.StartType);
        }

        [Fact]
        public void Uninstall_removes_the_service()
        {
            ServiceManager("Install");

            ServiceManager("Uninstall");

            Assert.Null(Service);
        }

        [Fact]
        public void Uninstall_and_Install_in_one_run_install_the_service_again()
        {
            ServiceManager("Install");

            ServiceManager("Uninstall,Install");

            Assert.Equal(ServiceControllerStatus.Stopped, Service.Status);
        }

        [Fact]
        public async Task ServiceRepair_starts_a_stopped_service()
        {
            ServiceManager("Install");
            // ServiceRepair runs the ServiceManager.exe beside the program, here the tests.
            ServiceLocator.Default.RegisterInstance<IInformation>(new TestsInformation());

            using (var repair = new ServiceRepair())
            {
                // The first call finds the installed service stopped and starts it.
                Assert.True(repair.RepairService());
                // A running service has no issue to repair.
                Assert.True(repair.RepairService());
            }

            Assert.Equal(ServiceControllerStatus.Running, Service.Status);
            await ServiceAnswers();
        }

        private class TestsInformation : Information, IInformation
        {
            /// <summary>
            /// Only ApplicationPath is replaced; every other member comes from Information.
            /// </summary>
            string IInformation.ApplicationPath => typeof(TestsInformation).Assembly.Location;
        }
    }
}
