using System.Windows.Input;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.ViewModels.Legacy
{
    /// <summary>
    /// The tray icon's commands: bring up the window, and quit as the jump list's Quit does.
    /// </summary>
    public class TrayIconViewModel : FenlatecViewModel
    {
        public TrayIconViewModel()
        {
            ShowWindowCommand = new TaskCommand(() => Resolve<IUiHelper>().ShowApplicationWindow());
            QuitCommand = new TaskCommand(() => Resolve<IUiHelper>().QuitUi());
        }

        public ICommand ShowWindowCommand { get; }

        public ICommand QuitCommand { get; }
    }
}
