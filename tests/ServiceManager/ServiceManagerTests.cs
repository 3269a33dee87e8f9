/*
 * Runs ServiceManager.exe under mono as a child process in a new temporary folder.
 * SERVICE_CONTROL_MANAGER names the ServiceControlManager program, and
 * SERVICE_CONTROL_MANAGER_STATE points at the same folder, so services are kept there. The helper
 * returns the exit code and all standard output. The theory checks three refused commands, and a
 * separate fact calls ServiceCommandOperations.Parse directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using ServiceManager.Enums;
using Xunit;

namespace Tests.ServiceManager
{
    /// <summary>
    /// ServiceManager.exe runs as a user runs it, pointed at the stand-in service control manager,
    /// which keeps its services in a temporary folder.
    /// </summary>
    public class ServiceManagerTests : IDisposable
    {
        /// <summary>
        /// A new GUID name for each test instance keeps one run's services apart from another's;
        /// Dispose deletes the folder and its contents.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ServiceManagerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        (int exitCode, string output) ServiceManager(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceManager.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SERVICE_CONTROL_MANAGER"] = "ServiceControlManager";
            start.EnvironmentVariables["SERVICE_CONTROL_MANAGER_STATE"] = folder;
            using (var process = Process.Start(start))
            {
                // Output is read to its end before WaitForExit, so a full output pipe cannot stall
                // the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Theory]
        [InlineData("Pause", "The operation Pause is not permitted for the service because the operation is not allowed")]
        [InlineData("Start", "Attempted to call an install-dependent command on a service not yet installed.")]
        [InlineData("Restart", "The arguments passed to the program were not valid options for the Service Manager.")]
        public void A_refused_command_exits_with_minus_one_and_says_why(string command, string reason)
        {
            var (exitCode, output) = ServiceManager(command);

            // On Unix-like systems only the low 8 bits of an exit status are kept, so an exit code
            // of -1 is seen as 255.
            Assert.Equal(255, exitCode);
            Assert.Contains("Failed to modify the service: " + reason, output);
        }

        [Fact]
        public void Commands_are_read_by_name_number_or_list_and_undefined_flags_are_refused()
        {
            Assert.Equal(ServiceCommand.Install | ServiceCommand.Start, ServiceCommandOperations.Parse("6"));
            Assert.Equal(ServiceCommand.Uninstall | ServiceCommand.EnableAutoStart, ServiceCommandOperations.Parse("Uninstall,EnableAutoStart"));
            Assert.Throws<ArgumentException>(() => ServiceCommandOperations.Parse("256"));
        }
    }
}
