using System.Threading.Tasks;
using CybeDex.Interfaces;
using Newtonsoft.Json;
using QuaveVia.Classes;
using WelleRo.Utilities;

namespace QuaveVia.TestMode
{
    /// <summary>
    /// The web API as test mode's simulated tunnels see it: no request leaves through a simulated
    /// tunnel, so connection/self is answered here, as the tunnel of the current connection (to its
    /// server) would be seen; every other call goes to the web API.
    /// </summary>
    internal class TestModeServiceApiCaller : ServiceApiCaller
    {
        public override Task<string> CallConnectionSelfApi(bool tumble = false)
        {
            var connection = this.Resolve<IFenlatecConnectionManager>().CurrentConnection;
            IVpnServer server = connection?.Server;
            return Task.FromResult(JsonConvert.SerializeObject(server == null
                ? (object)new { connected = false }
                : new { connected = true, site = server.Fqdn.Split('.')[0], ip = server.GetIpFor(connection.Protocol) }));
        }
    }
}
