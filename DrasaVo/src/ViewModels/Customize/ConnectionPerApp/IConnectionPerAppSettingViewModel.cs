/*
 * Declares the editable state of a per-app connection setting: behavior mode, app name, search
 * text and an apply-to-all flag. It also declares a method that reapplies the stored app filter.
 */
using Catel;
using Catel.Collections;
using Catel.ExceptionHandling;
using Catel.IoC;
using Catel.MVVM;
using CybeDex.Enums;

namespace DrasaVo.ViewModels.Customize.ConnectionPerApp
{
    public interface IConnectionPerAppSettingViewModel
    {
        PerAppBehavior Mode { get; set; }
        string AppName { get; set; }
        string SearchString { get; set; }
        bool ApplyToAllApps { get; set; } 
        void UpdateAppsWithStoredAppViewFilter();
    }
}
