using System.Security;
using System.Threading.Tasks;
using CybeDex;
using DrasaVo.Enums;

namespace DrasaVo.Core.Services
{
    /// <summary>
    /// The account that the service has signed in, as the service last published it.
    /// </summary>
    public interface IAccountService : IInitializable
    {
        AccountSettingsBag AccountInfo { get; set; }

        string CurrentUser { get; }

        bool IsLoggedIn { get; }

        Task<LoginResult> Login(string username, SecureString password, string apiHostname = "", bool allowConnectToCritical = false);

        Task<bool> Logout();
    }
}
