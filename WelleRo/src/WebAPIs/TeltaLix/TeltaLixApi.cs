using System;
using System.Configuration;

namespace WelleRo.WebAPIs.TeltaLix
{
    /// <summary>
    /// Where the product's web API is reached: the setting API_BASE_ADDRESS (an environment
    /// variable, so the programs one starts see it too), else the appSettings key "ApiBaseAddress"
    /// of the running program's .exe.config, else the product's API host.
    /// </summary>
    public static class TeltaLixApi
    {
        public static Uri BaseAddress
        {
            get
            {
                var address = Environment.GetEnvironmentVariable("API_BASE_ADDRESS");
                if (string.IsNullOrEmpty(address))
                    address = ConfigurationManager.AppSettings["ApiBaseAddress"];
                return new Uri(string.IsNullOrEmpty(address) ? "https://api.vpn-provider.example/" : address);
            }
        }
    }
}
