using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Log;
using Newtonsoft.Json.Linq;
using WelleRo.Utilities;

namespace QuaveVia.Classes
{
    /// <summary>
    /// The account settings as the settings API gives them: one JSON object with the account's
    /// "user_id", "canonical_username", "realm", "vpntest" and "urls", its VPN information
    /// ("vpn", a VpnInformationSpec whose "locations" are the account's servers) and the servers
    /// to ping for the fastest one ("hubs", in the same form as the locations).
    /// </summary>
    public class AccountSettingsProvider : IAccountSettingsProvider
    {
        private readonly ConcurrentDictionary<string, string> _flags = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Asks the settings API with the credentials; a failed request throws (WebException).
        /// </summary>
        public async Task<Tuple<string, AccountSettingsState>> FetchAccountSettingsAsync(NetworkCredential credentials)
        {
            var json = await this.Resolve<IServiceApiCaller>().CallSettingsApi(credentials).ConfigureAwait(false);
            var settings = ProcessAccountSettingsJson(credentials, json, out var state);
            return Tuple.Create(settings, state);
        }

        /// <summary>
        /// Gives the JSON back with UpdatedSettings when it holds account settings, else null with
        /// Error.
        /// </summary>
        public string ProcessAccountSettingsJson(NetworkCredential credentials, string json, out AccountSettingsState updateaccountSettingsState)
        {
            try
            {
                CreateAccountSettingsBag(json);
                updateaccountSettingsState = AccountSettingsState.UpdatedSettings;
                return json;
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"The account settings of {credentials?.UserName} cannot be read: {e.Message}");
                updateaccountSettingsState = AccountSettingsState.Error;
                return null;
            }
        }

        /// <summary>
        /// Throws when the JSON is no account settings; the servers get the flags cached for
        /// their countries.
        /// </summary>
        public IAccountSettingsBag CreateAccountSettingsBag(string json)
        {
            var settings = JObject.Parse(json);
            var vpn = settings["vpn"]?.ToObject<VpnInformationSpec>() ?? throw new FormatException("The account settings hold no VPN information.");
            var servers = vpn.VpnInformationServerLocations ?? new List<VPNServer>();
            var hubs = settings["hubs"]?.ToObject<List<VPNServer>>() ?? new List<VPNServer>();
            foreach (var server in servers.Concat(hubs).Where(server => _flags.ContainsKey(server.CountryCode ?? "")))
                server.Flag = _flags[server.CountryCode ?? ""];

            return new AccountSettingsBag
            {
                UserID = (string)settings["user_id"],
                CanonicalUserName = (string)settings["canonical_username"],
                Realm = (string)settings["realm"],
                VPNTest = (int?)settings["vpntest"] ?? 0,
                URLs = settings["urls"]?.ToObject<Dictionary<string, string>>(),
                VpnInformation = vpn,
                Servers = servers,
                ServerHubs = hubs,
                AccountProtocols = vpn.VpnInformationAccountProtocols,
                AccountLevelDescription = vpn.VpnInformationAccountLevelDisplay,
                Locked = vpn.VpnInformationAccountLocked != null,
                LockCustomerAction = vpn.VpnInformationAccountLocked?.VpnLockCustomerAction.GetValueFromDescriptionOrDefault(CustomerAction.NotApplicable) ?? CustomerAction.NotApplicable,
                IsUsageBased = vpn.VpnInformationIsUsageBased,
                RemainingBytes = (ulong)Math.Max(0, vpn.VpnInformationRemainingBytes),
                IsNonrecurring = vpn.VpnInformationNonrecurring != null,
                IsNonrecurringAccountExpired = vpn.VpnInformationNonRecurringExpired
            };
        }

        /// <summary>
        /// Keeps the flag of each server's country for the account settings made later.
        /// </summary>
        public void CacheFlags(IEnumerable<IVpnServer> vpnServers)
        {
            foreach (var server in vpnServers)
                _flags[server.CountryCode ?? ""] = server.Flag;
        }
    }
}
