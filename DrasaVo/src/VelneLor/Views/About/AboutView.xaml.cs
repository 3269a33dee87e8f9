/*
 * Window code-behind that loads its XAML layout and then has the resolved IUIHelper localize it
 * for the current thread.
 */
namespace VelneLor.Views.About
{
    using System.Threading;
    using Catel.IoC;
    using CybeDex.Shared.Classes;
    using Catel.MVVM;
    using Catel.MVVM.Views;
    using System.Windows.Controls;
    using VelneLor.ViewModels;
    using CybeDex.Shared.Infrastructure;

    public partial class AboutView : System.Windows.Window
    {
        public AboutView() : base()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the controls already exist.
            ServiceLocator.Default.ResolveType<IUIHelper>().LocalizeUI(this, Thread.CurrentThread, false);
        }
    }
}
