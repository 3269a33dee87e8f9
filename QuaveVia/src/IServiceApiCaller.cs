/*
 * Declares asynchronous API calls. Four of the seven return raw strings for the caller to parse,
 * locations and system info return typed results, and password reset returns a bool.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace QuaveVia
{
    public interface IServiceApiCaller
    {
        Task<string> CallSettingsApi(NetworkCredential credentials);
        Task<string> CallConnectionSelfApi(bool tumble = false);
        Task<string> CallUsageApi(NetworkCredential credentials);
        Task<string> CallUpdatesApi();
        Task<bool> CallResetPasswordApi(string username);
        Task<IList<IVpnServer>> CallLocationsApi();
        Task<IVpnSystemAlert> CallSystemInfoApi();

    }
}
