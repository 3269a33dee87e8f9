using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelleRo.WebAPIs.TeltaLix
{
    /// <summary>
    /// Fetches the account's current usage from the usage API.
    /// </summary>
    public class VpnUsageProvider
    {
        /// <summary>
        /// Asks with the account's credentials (basic authentication); throws on a failed request.
        /// </summary>
        public async Task<VpnUsageBag> UpdateVpnUsageAsync(NetworkCredential credentials)
        {
            using (var client = new WelleRo.Networking.WebClient())
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.UserName}:{credentials.Password}"));
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
                var json = await Task.Run(() => client.DownloadString(new Uri(TeltaLixApi.BaseAddress, "vpn/usage"))).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<VpnUsageBag>(json);
            }
        }
    }
}
