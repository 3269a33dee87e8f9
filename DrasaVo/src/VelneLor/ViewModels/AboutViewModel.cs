/*
 * Holds the application version for an about screen as a bindable Catel property. The constructor
 * resolves IInformation from the default service locator, formats its
 * ApplicationVersionWithReleaseMode with a leading "v", and stores the result in Version. Because
 * the setter is private, the value stays fixed for the view model's lifetime.
 */
namespace VelneLor.ViewModels
{
    using Catel;
    using Catel.Data;
    using Catel.MVVM;
    using Catel.MVVM.Views;
    using WelleRo.TeltaLix;
    using System;
    using System.ServiceModel;
    using Catel.Logging;
    using Catel.IoC;
    using VelneLor.Services;
    using VelneLor.Services.Navigation;
    using VelneLor.Model;
    using VelneLor.Services.VpnService;
    using VelneLor.Services.Settings;
    using VelneLor.Services.Firewall;
    using VelneLor.Services.Specials;
    using CybeDex.Shared.Translation;
    using VelneLor.Classes;
    using CybeDex.Shared.Classes;
    using System.Windows;
    using Catel.Windows;
    using VelneLor.Views;
    using VelneLor.Views.Tray;
    using CybeDex.Shared.Infrastructure;
    using VelneLor.Views.About;
    using CybeDex.Shared.ViewModels;
    using VelneLor.Config;

    public class AboutViewModel : FenlatecViewModel
    {
        #region Properties
        /// <summary>
        /// Registered with String.Empty as the default, so anything that reads Version before the
        /// constructor finishes sees empty text.
        /// </summary>
        public static readonly PropertyData VersionProperty = RegisterProperty<String>("Version", typeof(String), String.Empty);
        public String Version
        {
            get { return GetValue<String>(AboutViewModel.VersionProperty); }
            private set { SetValue(AboutViewModel.VersionProperty, value); }
        }
        #endregion
        #region Constructors

        public AboutViewModel()
        {
            // For example, a reported value of 1.2.0 becomes v1.2.0.
            Version = String.Format("v{0}", ServiceLocator.Default.ResolveType<IInformation>().ApplicationVersionWithReleaseMode);
        }
        #endregion Constructors
    }
}
