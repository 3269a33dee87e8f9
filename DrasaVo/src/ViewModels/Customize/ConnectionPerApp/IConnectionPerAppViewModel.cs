/*
 * Declares the per-app connection toggle and the settings view model it holds.
 */
namespace DrasaVo.ViewModels.Customize.ConnectionPerApp
{
    public interface IConnectionPerAppViewModel
    {
        bool IsEnabled { get; set; }

        IConnectionPerAppSettingViewModel ConnectionPerAppSettingVM { get; set; }

    }
}
