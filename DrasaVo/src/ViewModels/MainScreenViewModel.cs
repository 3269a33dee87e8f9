/*
 * Top-level screen view model that creates and owns three child view models: connection, customize
 * and servers. It reads one optional UI setting when constructed. Disposing it with isDisposing
 * true also disposes each child that is not null.
 */
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels.Servers;

namespace DrasaVo.ViewModels
{
    class MainScreenViewModel : FenlatecViewModel, IMainScreenViewModel
    {
        public MainScreenViewModel()
        {
            // The children are created here, not injected, so this object owns them and disposes
            // them in Dispose(bool).
            ConnectionVM = new ConnectionViewModel();
            CustomizeVM = new CustomizeViewModel();
            ServersVM = new ServersScreenViewModel();

            // TryResolve is used so construction still works when no IUiSettings is available. In
            // that case IsShowWalkerScreen keeps its default of false.
            var uiSettings = TryResolve<IUiSettings>();
            if (uiSettings != null)
            {
                IsShowWalkerScreen = uiSettings.ISShowWalkerScreen;
            }
        }

        public IConnectionViewModel ConnectionVM { get { return GetValue<IConnectionViewModel>(ConnectionVMProperty); } set { SetValue(ConnectionVMProperty, value); } }
        public static readonly Catel.Data.PropertyData ConnectionVMProperty = RegisterProperty("ConnectionVM", typeof(IConnectionViewModel));

        public ICustomizeViewModel CustomizeVM { get { return GetValue<ICustomizeViewModel>(CustomizeVMProperty); } set { SetValue(CustomizeVMProperty, value); } }
        public static readonly Catel.Data.PropertyData CustomizeVMProperty = RegisterProperty("CustomizeVM", typeof(ICustomizeViewModel));

        public IServersScreenViewModel ServersVM { get { return GetValue<IServersScreenViewModel>(ServersVMProperty); } set { SetValue(ServersVMProperty, value); } }
        public static readonly Catel.Data.PropertyData ServersVMProperty = RegisterProperty("ServersVM", typeof(IServersScreenViewModel));

        public bool IsShowWalkerScreen { get { return GetValue<bool>(IsShowWalkerScreenProperty); } set { SetValue(IsShowWalkerScreenProperty, value); } }
        public static Catel.Data.PropertyData IsShowWalkerScreenProperty = RegisterProperty("IsShowWalkerScreen", typeof(bool));

        protected override void Dispose(bool isDisposing)
        {
            // The public Dispose sets IsDisposed only after this override returns, so on the first
            // call the check passes and the children are disposed.
            if (IsDisposed) {
                return;
            }

            base.Dispose(isDisposing);

            if (isDisposing) {
                // The null-conditional calls are needed because these properties have public
                // setters and could have been set to null after construction.
                ConnectionVM?.Dispose();
                CustomizeVM?.Dispose();
                ServersVM?.Dispose();
            }
        }
    }
}
