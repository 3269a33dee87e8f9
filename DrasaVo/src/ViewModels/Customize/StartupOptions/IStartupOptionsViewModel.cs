/*
 * Read-only view of three startup flags: connect on launch, connect on startup, and launch at
 * login.
 */
namespace DrasaVo.ViewModels.Customize.StartupOptions
{
    public interface IStartupOptionsViewModel
    {
        bool ConnectOnLaunchIsEnabled { get; }

        bool ConnectOnStartupIsEnabled { get; }

        bool LaunchOnLoginIsEnabled { get; }
    }
}
