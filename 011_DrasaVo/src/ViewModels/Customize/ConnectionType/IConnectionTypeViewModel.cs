using System.Windows.Input;

namespace DrasaVo.ViewModels.Customize.ConnectionType
{
    public interface IConnectionTypeViewModel
    {
        /// <summary>
        /// The two commands switch between quick and advanced connection types.
        /// </summary>
        bool IsQuickConnectEnabled { get; set; }

        ICommand SelectAdvanceConnectionTypeCommand { get; set; }

        ICommand SelectQuickConnectionTypeCommand { get; set; }
    }
}
