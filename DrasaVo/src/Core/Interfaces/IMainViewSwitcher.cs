/*
 * Lists the main views and declares switching which one is selected.
 */
using DrasaVo.ViewModels;

namespace DrasaVo.Core.Interfaces
{
    public enum MainView
    {
        Constomize,
        Connection,
        Servers,
    }

    interface IMainViewSwitcher
    {
        void SetSelectedView(MainView view);
    }
}
