using Catel.IoC;
using QuaveVia;
using QuaveVia.Classes;
using Tests.QuaveVia;
using WelleRo.Networking.Wifi;

namespace Tests.ServiceWithTestDoubles
{
    /// <summary>
    /// Runs QuaveVia.exe's Main after registering <see cref="FakeBackend"/> for the managers whose
    /// implementations are still to come. The start registers its own over these, so each double
    /// stands only while its manager is missing.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var backend = new FakeBackend();
            var locator = ServiceLocator.Default;
            locator.RegisterInstance<IKillSwitchManager>(backend);
            locator.RegisterInstance<IUnknownWifiManager>(backend);

            global::QuaveVia.Program.Main(args);
        }
    }
}
