// Stand-in state shared by the devcon and sc stand-ins: the devices and driver services that
// Windows keeps, held one per line in a text file named by TAP_STANDIN_STATE (else
// tap-standin-state.txt in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TapStandIn
{
    public class Device
    {
        public string InstanceId;
        public string HardwareId;
        public string Description;
        public bool Enabled;
    }

    public class DriverService
    {
        public string Name;
        public bool Running;
    }

    public class TapHostState
    {
        public List<Device> Devices = new List<Device>();
        public List<DriverService> Services = new List<DriverService>();

        static string FilePath => Environment.GetEnvironmentVariable("TAP_STANDIN_STATE")
            ?? Path.Combine(Path.GetTempPath(), "tap-standin-state.txt");

        public static TapHostState Load()
        {
            var state = new TapHostState();
            foreach (var fields in (File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0]).Select(line => line.Split('\t')))
            {
                if (fields[0] == "device")
                    state.Devices.Add(new Device { InstanceId = fields[1], HardwareId = fields[2], Enabled = bool.Parse(fields[3]), Description = fields[4] });
                else
                    state.Services.Add(new DriverService { Name = fields[1], Running = bool.Parse(fields[2]) });
            }
            return state;
        }

        public void Save()
        {
            File.WriteAllLines(FilePath, Devices.Select(d => string.Join("\t", "device", d.InstanceId, d.HardwareId, d.Enabled, d.Description))
                .Concat(Services.Select(s => string.Join("\t", "service", s.Name, s.Running))));
        }

        public List<Device> DevicesOf(string hardwareId)
        {
            return Devices.Where(d => string.Equals(d.HardwareId, hardwareId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public DriverService Service(string name)
        {
            return Services.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
