/*
 * Declares a connection-type screen with a quick-connect flag and settable commands for choosing
 * quick or advanced connection.
 */
using System.Windows.Input;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.ViewModels.Customize.ConnectionType
{
    public interface IConnectionTypeViewModel : IFenlatecViewModel
    {
        bool IsQuickConnectEnabled { get; set; }

        ICommand SelectAdvanceConnectionTypeCommand { get; set; }

        ICommand SelectQuickConnectionTypeCommand { get; set; }
    }
}
