/*
 * A modal overlay screen with no members beyond its base class.
 */
using DrasaVo.ViewModels.Layers;

namespace DrasaVo.ViewModels
{
    public class LaunchScreenViewModel : ModalOverlayScreenViewModel
    {
    }
}
