/*
 * Empty view model for the notifications layer, with no state or behavior.
 */
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.ViewModels.Layers
{
    public class NotificationsLayerViewModel
    {
        public NotificationsLayerViewModel()
        {
        }
    }
}
