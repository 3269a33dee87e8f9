using Catel.ExceptionHandling;
using Catel.IoC;
using Catel.MVVM;
using WelleRo.Log;
using CybeDex.Enums;
using DrasaVo.Services;

namespace DrasaVo.ViewModels.Customize.AutomaticReconnect
{
    public interface IAutomaticReconnectViewModel
    {
        /// <summary>
        /// Turns reconnecting automatically after a dropped connection on or off.
        /// </summary>
        bool AutomaticReconnectIsEnabled { get; set; }
    }
}
