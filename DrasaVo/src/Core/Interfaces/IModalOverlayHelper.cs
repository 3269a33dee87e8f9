/*
 * Declares opening the app's modal overlays and disposing the view models behind three of them.
 */
namespace DrasaVo.Core.Interfaces
{
    public interface IModalOverlayHelper
    {
        void ShowForceAppUpdateModal();
        void DisposeForceAppUpdateViewModel();
        void ShowConnectionDetailsModal();
        void DisposeConnectionDetailsViewModel();
        void ShowWalkerModal();
        void ShowLaunchScreenModal();
        void DisposeWalkerViewModel();
    }
}
