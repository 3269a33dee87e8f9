using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Interfaces;
using Log;
using Newtonsoft.Json;
using WelleRo.Networking.Tumbling;
using WelleRo.Utilities;
using WelleRo.WebAPIs.TeltaLix;

namespace QuaveVia.Classes
{
    /// <summary>
    /// The service's calls of the product's web API, under the address of the appSettings key
    /// "ApiBaseAddress" (TeltaLixApi). The account's calls send its credentials (basic
    /// authentication). A failed request throws its WebException, but a password reset reports
    /// its failure as false.
    /// </summary>
    public class ServiceApiCaller : IServiceApiCaller
    {
        /// <summary>
        /// The account settings JSON (see AccountSettingsProvider); 401 for wrong credentials.
        /// </summary>
        public Task<string> CallSettingsApi(NetworkCredential credentials) => GetAsync(Address("vpn/settings"), credentials);

        /// <summary>
        /// {"connected":..., "site":..., "ip":..., "country_code":...} of the tunnel the request
        /// leaves by; with tumble, through the tumbler registered for the API's address.
        /// </summary>
        public virtual Task<string> CallConnectionSelfApi(bool tumble = false)
        {
            var address = Address("connection/self");
            return tumble ? this.Resolve<ITumblerManager>().TryRequestAsyncTask(address, uri => GetAsync(uri)) : GetAsync(address);
        }

        /// <summary>
        /// {"usage_max":..., "remaining_bytes":...} of the account.
        /// </summary>
        public Task<string> CallUsageApi(NetworkCredential credentials) => GetAsync(Address("vpn/usage"), credentials);

        /// <summary>
        /// The release feed, {"Releases":[...]} (WebUpdateObject, each release a ReleaseSpec).
        /// </summary>
        public Task<string> CallUpdatesApi() => GetAsync(Address("vpn/releases"));

        /// <summary>
        /// Posts {"username":...}; the backend mails the user a link to set a new password.
        /// </summary>
        public async Task<bool> CallResetPasswordApi(string username)
        {
            try
            {
                using (var client = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    await client.UploadStringTaskAsync(Address("account/reset-password"), JsonConvert.SerializeObject(new { username })).ConfigureAwait(false);
                }
                return true;
            }
            catch (WebException e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warn, $"Password reset of {username} failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The servers that anyone may see, as {"locations":[...]} (VpnInformationSpec).
        /// </summary>
        public async Task<IList<IVpnServer>> CallLocationsApi()
        {
            var json = await GetAsync(Address("vpn/locations")).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<VpnInformationSpec>(json).VpnInformationServerLocations.Cast<IVpnServer>().ToList();
        }

        /// <summary>
        /// The current alert, as {"system-alert":{...}}; null when there is none.
        /// </summary>
        public async Task<IVpnSystemAlert> CallSystemInfoApi()
        {
            var json = await GetAsync(Address("system/alert")).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<SystemAlertWrapper>(json).SystemAlert;
        }

        private static Uri Address(string path) => new Uri(TeltaLixApi.BaseAddress, path);

        private static async Task<string> GetAsync(Uri address, NetworkCredential credentials = null)
        {
            using (var client = new System.Net.WebClient { Encoding = Encoding.UTF8 })
            {
                if (credentials != null)
                {
                    var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.UserName}:{credentials.Password}"));
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
                }
                return await client.DownloadStringTaskAsync(address).ConfigureAwait(false);
            }
        }
    }
}
