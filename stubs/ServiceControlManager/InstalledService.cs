// Stand-in for the Windows service control manager (advapi32 and System.ServiceProcess, which
// Mono does not implement): the database of installed services, kept in files so that every
// program sees the same services.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ServiceControlManager
{
    /// <summary>
    /// One installed service: the file &lt;name&gt;.service in the state folder holds its program,
    /// start type and whether it is paused. Its program runs under mono-service, whose lock file
    /// &lt;name&gt;.lock beside it holds the process id while the service runs.
    /// </summary>
    public class InstalledService
    {
        /// <summary>
        /// The setting SERVICE_CONTROL_MANAGER_STATE, else the folder ServiceControlManager in the
        /// temporary folder.
        /// </summary>
        public static string StateFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("SERVICE_CONTROL_MANAGER_STATE");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "ServiceControlManager") : folder;
            }
        }

        public string Name { get; set; }
        public string BinaryPathName { get; set; }
        public ServiceStartMode StartType { get; set; }
        public bool Paused { get; set; }

        public string LockFile => Path.Combine(StateFolder, Name + ".lock");

        public ServiceControllerStatus Status
        {
            get
            {
                if (!IsRunning())
                {
                    return ServiceControllerStatus.Stopped;
                }
                return Paused ? ServiceControllerStatus.Paused : ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Null when no such service is installed.
        /// </summary>
        public static InstalledService Find(string name)
        {
            var file = FileOf(name);
            if (!File.Exists(file))
            {
                return null;
            }
            var lines = File.ReadAllLines(file);
            return new InstalledService
            {
                Name = name,
                BinaryPathName = lines[0],
                StartType = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), lines[1]),
                Paused = bool.Parse(lines[2])
            };
        }

        public void Save()
        {
            Directory.CreateDirectory(StateFolder);
            File.WriteAllLines(FileOf(Name), new[] { BinaryPathName, StartType.ToString(), Paused.ToString() });
        }

        public void Remove()
        {
            File.Delete(FileOf(Name));
        }

        /// <summary>
        /// Runs the service's program under mono-service, which goes to the background at once,
        /// calls the service's OnStart and writes its process id to the lock file.
        /// </summary>
        public void Start(string[] args)
        {
            var arguments = $"-l:{LockFile} -d:{Path.GetDirectoryName(BinaryPathName)} -n:{Name} {BinaryPathName} {string.Join(" ", args)}";
            Run("mono-service", arguments);
            Paused = false;
            Save();
        }

        /// <summary>
        /// mono-service calls OnStop on TERM, OnPause on USR1 and OnContinue on USR2.
        /// </summary>
        public void Signal(string signal)
        {
            Run("kill", $"-{signal} {int.Parse(File.ReadAllText(LockFile))}");
        }

        private bool IsRunning()
        {
            try
            {
                // mono-service removes its lock file when it ends; the process id guards against a
                // lock file left behind by a killed service. An ended process that is not yet
                // reaped has state Z.
                var stat = File.ReadAllText($"/proc/{int.Parse(File.ReadAllText(LockFile))}/stat");
                return stat.Substring(stat.LastIndexOf(')') + 2, 1) != "Z";
            }
            catch (Exception e) when (e is IOException || e is FormatException)
            {
                return false;
            }
        }

        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{program} {arguments} failed with exit code {process.ExitCode}.");
                }
            }
        }

        private static string FileOf(string name)
        {
            return Path.Combine(StateFolder, name + ".service");
        }
    }
}
