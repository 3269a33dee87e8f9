/*
 * Declares a view model with a settable flag that turns automatic reconnect on or off.
 */
using Catel.ExceptionHandling;
using Catel.IoC;
using Catel.MVVM;
using CybeDex.Enums;

namespace DrasaVo.ViewModels.Customize.AutomaticReconnect
{
    public interface IAutomaticReconnectViewModel
    {
        bool AutomaticReconnectIsEnabled { get; set; }
    }
}
