/*
 * Builds the window from its XAML, passes it with the current thread to the IUIHelper that Catel's
 * service locator resolves, then binds the given view model as DataContext.
 */
using System.Threading;
using VelneLor.ViewModels;
using VelneLor.Infrastructure;

namespace VelneLor.Views.ConnectionLogWindow
{
    public partial class ConnectionLogWindow
    {
        /// <summary>
        /// Chains with null, so DataContext stays null.
        /// </summary>
        public ConnectionLogWindow()
            : this(null)
        {
        }

        public ConnectionLogWindow(ConnectionLogViewModel viewModel)
        {
            InitializeComponent();
            // Runs after InitializeComponent, once the window's controls exist.
            Catel.IoC.ServiceLocator.Default.ResolveType<IUIHelper>().LocalizeUI(this, Thread.CurrentThread, false);
            DataContext = viewModel;
        }
    }
}
