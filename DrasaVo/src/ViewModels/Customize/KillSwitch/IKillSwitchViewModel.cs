/*
 * Declares two kill switch view models: one for the on/off setting, and one that sets the mode and
 * whether LAN traffic is stopped.
 */
using CybeDex.Enums;

namespace DrasaVo.ViewModels.Customize.KillSwitch
{
    public interface IKillSwitchConfigurationViewModel
    {
        bool IsEnabled { get; set; }
    }

    public interface IConfigureKillSwitchViewModel
    {
        KillSwitchModeEnum Mode { get; set; }
        bool StopLanTraffic { get; set; }
    }
}
