// Stand-in for sc.exe, the Windows service control tool that the TAP adapter manager runs: stop
// and delete act on the driver services kept in the stand-in state file (TapHostState, shared
// with the devcon stand-in). Exit codes as sc's: 0, or the system error (1060 no such service,
// 1062 not started); Linux passes only their low 8 bits on.
using System;

namespace TapStandIn
{
    public static class Sc
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "stop" && args[0] != "delete"))
            {
                Console.WriteLine("[SC] usage: sc stop|delete <service>");
                return 1639;
            }

            var state = TapHostState.Load();
            var service = state.Service(args[1]);
            if (service == null)
            {
                Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
                return 1060;
            }

            if (args[0] == "stop")
            {
                if (!service.Running)
                {
                    Console.WriteLine("[SC] ControlService FAILED 1062:\n\nThe service has not been started.");
                    return 1062;
                }
                service.Running = false;
                Console.WriteLine($"SERVICE_NAME: {service.Name}\n        STATE              : 1  STOPPED");
            }
            else
            {
                state.Services.Remove(service);
                Console.WriteLine("[SC] DeleteService SUCCESS");
            }

            state.Save();
            return 0;
        }
    }
}
