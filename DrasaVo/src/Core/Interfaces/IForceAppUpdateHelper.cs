/*
 * Shows the force-update overlay and releases its view model.
 */
namespace DrasaVo.Core.Interfaces
{
    public interface IForceAppUpdateHelper
    {
        void ShowForceAppUpdateModal();
        void DisposeForceAppUpdateViewModel();
    }
}
