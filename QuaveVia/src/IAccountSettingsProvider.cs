/*
 * Declares fetching account settings asynchronously as a string paired with a state, processing
 * JSON with the state returned through an out parameter, building a settings bag from JSON, and
 * caching per-server flags.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace QuaveVia
{
    public interface IAccountSettingsProvider
    {
        Task<Tuple<string, AccountSettingsState>> FetchAccountSettingsAsync(NetworkCredential credentials);

        string ProcessAccountSettingsJson(NetworkCredential credentials, string json, out AccountSettingsState updateaccountSettingsState);

        IAccountSettingsBag CreateAccountSettingsBag(string json);

        void CacheFlags(IEnumerable<IVpnServer> vpnServers);
    }
}
