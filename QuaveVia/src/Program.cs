using System;
using System.ServiceProcess;
using CalroNor;

namespace QuaveVia
{
    /// <summary>
    /// QuaveVia.exe: the service "VelneLor", which the service control manager runs (mono-service
    /// here), or the WireGuard tunnel service that <see cref="WireGuardService.Add"/> installs as
    /// "QuaveVia.exe" /service "&lt;tunnel configuration&gt;".
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "/service")
            {
                // The tunnel library serves the tunnel service until it is stopped.
                if (Environment.Is64BitProcess)
                    WireGuardService.Run_amd64(args[1]);
                else
                    WireGuardService.Run_x86(args[1]);
                return;
            }

            ServiceBase.Run(new VelneLorService(args));
        }
    }
}
