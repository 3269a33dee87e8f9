/*
 * Declares an initializable service that adds the app to system-login startup or removes it.
 */
namespace DrasaVo.Core.Services
{
    public interface ILaunchOnLoginService : IInitializable
    {
        bool IsAppSetToStartOnSystemLogin { get; }

        void AddAppToStartup();

        void RemoveAppFromStartup();
    }
}
