// Stand-in for devcon.exe, the Windows device console that the TAP adapter manager runs: find,
// remove, install, enable and disable act on the devices kept in the stand-in state file
// (TapHostState) instead of the system's device tree. Exit codes as devcon's: 0 done, 2 failed,
// 3 bad syntax.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TapStandIn
{
    public static class Devcon
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] == "install") != (args.Length == 3))
            {
                Console.WriteLine("devcon.exe failed: usage: devcon find|remove|enable|disable <hwid> | install <inf> <hwid>");
                return 3;
            }

            var state = TapHostState.Load();
            var hardwareId = args[args.Length - 1];
            // Devices match on the whole hardware ID with case ignored, so a pattern is taken
            // literally, whereas devcon itself also accepts * wildcards in IDs.
            var devices = state.DevicesOf(hardwareId);
            switch (args[0])
            {
                case "find":
                    devices.ForEach(d => Console.WriteLine($"{d.InstanceId,-60}: {d.Description}"));
                    Console.WriteLine(devices.Count == 0 ? "No matching devices found." : $"{devices.Count} matching device(s) found.");
                    return 0;
                case "remove":
                    devices.ForEach(d => { state.Devices.Remove(d); Console.WriteLine($"{d.InstanceId,-60}: Removed"); });
                    Console.WriteLine(devices.Count == 0 ? "No devices were removed." : $"{devices.Count} device(s) were removed.");
                    break;
                case "enable":
                case "disable":
                    devices.ForEach(d => { d.Enabled = args[0] == "enable"; Console.WriteLine($"{d.InstanceId,-60}: {args[0]}d"); });
                    Console.WriteLine($"{devices.Count} device(s) {args[0]}d.");
                    break;
                // Install here only adds a root device node and a running service named after the
                // hardware ID, whereas devcon itself installs the driver package that the inf
                // describes.
                case "install":
                    // The description is the driver package's: the DeviceDescription of its inf.
                    var description = File.Exists(args[1])
                        ? File.ReadAllLines(args[1]).Select(line => Regex.Match(line, "^\\s*DeviceDescription\\s*=\\s*\"(.*)\"")).FirstOrDefault(m => m.Success)?.Groups[1].Value
                        : null;
                    if (description == null)
                    {
                        Console.WriteLine($"devcon.exe failed: no device description in {args[1]}.");
                        return 2;
                    }
                    var number = Enumerable.Range(0, state.Devices.Count + 1).First(n => state.Devices.All(d => d.InstanceId != $"ROOT\\NET\\{n:D4}"));
                    state.Devices.Add(new Device { InstanceId = $"ROOT\\NET\\{number:D4}", HardwareId = hardwareId, Description = description, Enabled = true });
                    if (state.Service(hardwareId) == null)
                        state.Services.Add(new DriverService { Name = hardwareId, Running = true });
                    Console.WriteLine("Device node created. Install is complete when drivers are installed...");
                    Console.WriteLine($"Updating drivers for {hardwareId} from {args[1]}.");
                    Console.WriteLine("Drivers installed successfully.");
                    break;
                default:
                    Console.WriteLine($"devcon.exe failed: unknown command {args[0]}.");
                    return 3;
            }

            state.Save();
            return 0;
        }
    }
}
