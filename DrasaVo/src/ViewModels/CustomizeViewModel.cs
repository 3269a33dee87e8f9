using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.MVVM;
using CybeDex.Enums;
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels.Customize.ConnectionPerApp;
using DrasaVo.ViewModels.Customize.KillSwitch;
using DrasaVo.ViewModels.Customize.Notifications;
using DrasaVo.ViewModels.Customize.Protocols;
using DrasaVo.ViewModels.Customize.StartupOptions;
using DrasaVo.ViewModels.Customize.TapAdapter;
using DrasaVo.ViewModels.Customize.WiFi;
using DrasaVo.Views.Customize;

namespace DrasaVo.ViewModels
{
    public interface ICustomizeViewModel : IDisposable
    {
        /// <summary>
        /// Opens the screen of a feature (a <see cref="CustomizeFeatureScreens"/>) in the secondary layer.
        /// </summary>
        ICommand ShowFeatureScreenCommand { get; }
    }

    /// <summary>
    /// The customize screen: the kill switch's on/off and OpenVPN's port configuration stay on it
    /// (the latter opens its own screen); every other feature's screen is opened in the secondary
    /// layer, made anew for each opening and disposed when it is closed.
    /// </summary>
    public class CustomizeViewModel : FenlatecViewModel, ICustomizeViewModel
    {
        public CustomizeViewModel()
        {
            KillSwitchVM = new KillSwitchConfigurationViewModel();
            // OpenVPN is the protocol whose ports can be configured.
            ProtocolVM = new ProtocolViewModel { Protocol = Protocol.OpenVPN };
            ShowFeatureScreenCommand = new TaskCommand<CustomizeFeatureScreens>(ShowFeatureScreen);
        }

        public KillSwitchConfigurationViewModel KillSwitchVM { get; }

        public ProtocolViewModel ProtocolVM { get; }

        public ICommand ShowFeatureScreenCommand { get; }

        private async Task ShowFeatureScreen(CustomizeFeatureScreens screen)
        {
            using (var viewModel = CreateFeatureScreen(screen))
            {
                if (viewModel != null)
                {
                    await Resolve<ISecondaryLayer>().Show(viewModel);
                }
            }
        }

        /// <summary>
        /// Null for a feature that has no screen of its own.
        /// </summary>
        private static FenlatecViewModel CreateFeatureScreen(CustomizeFeatureScreens screen)
        {
            switch (screen)
            {
                case CustomizeFeatureScreens.KillSwitch:
                    return new ConfigureKillSwitchViewModel();
                case CustomizeFeatureScreens.StartupOptions:
                    return new StartupOptionsViewModel();
                case CustomizeFeatureScreens.PublicWiFiProtection:
                    return new PublicWiFiProtectionViewModel();
                case CustomizeFeatureScreens.Notifications:
                    return new NotificationsViewModel();
                case CustomizeFeatureScreens.TapAdapter:
                    return new TapAdapterViewModel();
                case CustomizeFeatureScreens.ConnectionPerApp:
                    return new ConnectionPerAppSettingViewModel();
                default:
                    return null;
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                KillSwitchVM.Dispose();
                ProtocolVM.Dispose();
            }

            base.Dispose(isDisposing);
        }
    }
}
