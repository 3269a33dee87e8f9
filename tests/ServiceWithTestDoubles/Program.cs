using System.Collections.Generic;
using Catel.IoC;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using QuaveVia;
using QuaveVia.Classes;
using Tests.QuaveVia;

namespace Tests.ServiceWithTestDoubles
{
    /// <summary>
    /// Runs QuaveVia.exe's Main after registering <see cref="FakeBackend"/> for the managers whose
    /// implementations are still to come, signed in with one server (location "nyc1"). The start
    /// registers its own over these, so each double stands only while its manager is missing.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var backend = new FakeBackend();
            backend.AccountSettingsBag.Servers.Add(new VPNServer("nyc1.example.net", "nyc", "127.0.0.1", "nyc1", 1, "US", "Any", null,
                new List<Protocol> { Protocol.OpenVPN256, Protocol.IKEv2 }, HealthStatus.Healthy, null));
            var locator = ServiceLocator.Default;
            locator.RegisterInstance<IAuthManager>(backend);
            locator.RegisterInstance<IServiceApiCaller>(backend);
            locator.RegisterInstance<IKillSwitchManager>(backend);
            locator.RegisterInstance<IUpdatesManager>(backend);
            locator.RegisterInstance<IReinstallHelper>(backend);

            global::QuaveVia.Program.Main(args);
        }
    }
}
