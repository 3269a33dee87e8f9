using DrasaVo.Core.Interfaces;

namespace DrasaVo.ViewModels.Onboarding
{
    /// <summary>
    /// The login screen; one instance, shown in the secondary layer.
    /// </summary>
    public interface ILoginViewModel : IFenlatecViewModel
    {
    }
}
