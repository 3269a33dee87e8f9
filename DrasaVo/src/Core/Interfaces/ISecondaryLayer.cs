using DrasaVo.ViewModels;
using System.Threading.Tasks;

namespace DrasaVo.Core.Interfaces
{
    public interface ISecondaryLayer
    {
        /// <summary>
        /// Show takes the interface while Close takes the concrete class, so a screen passed to
        /// Close must be a FenlatecViewModel.
        /// </summary>
        Task Show(IFenlatecViewModel screen);

        Task Show<ViewModelType>() where ViewModelType : IFenlatecViewModel;

        Task Close(FenlatecViewModel screen);
    }
}
