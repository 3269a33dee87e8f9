/*
 * Offers an account upgrade. The constructor builds a pre-authenticated upgrade link from the
 * optional username and password, starts its refresher and triggers a refresh. The upgrade command
 * opens the refresher's current link and closes the screen. Disposing the screen disposes the
 * refresher.
 */
using System.Security;
using System.Windows.Input;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Utilities;
using DrasaVo.Localization;
using DrasaVo.ViewModels.Layers;

namespace DrasaVo.ViewModels.Onboarding
{
    public class UpgradeAccountViewModel : SecondaryScreenViewModel
    {
        #region Properties

        public ICommand UpgradeCommand { get; }

        private AutoRefreshingPreAuthedLink UpgradeLinkRefresher { get; }

        private ISecondaryLayer ScreenManager => this.Resolve<ISecondaryLayer>();

        #endregion

        public UpgradeAccountViewModel(string username = null, SecureString password = null)
        {
            UpgradeCommand = new Command(OpenUpgradeLink);

            UpgradeLinkRefresher = new AutoRefreshingPreAuthedLink(
                this.Resolve<IUrls>().UpgradeAccountLink,
                username,
                password);

            UpgradeLinkRefresher.Start();
            UpgradeLinkRefresher.TriggerRefresh();
        }

        protected override void Dispose(bool isDisposing)
        {
            if (IsDisposed)
            {
                return;
            }

            base.Dispose(isDisposing);

            if (isDisposing)
            {
                // The refresher is created unconditionally in the constructor, so it is present
                // here whenever managed disposal runs.
                UpgradeLinkRefresher.Dispose();
            }
        }

        #region Methods

        private void OpenUpgradeLink()
        {
            var urls = this.Resolve<IUrls>();
            urls.TryOpenLink(UpgradeLinkRefresher.Link);
            // The link is read before closing, so it is the latest one the refresher holds.
            ScreenManager.Close(this);
        }

        #endregion
    }
}
