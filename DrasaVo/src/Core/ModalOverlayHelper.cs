/*
 * Shows four kinds of screen in the secondary layer and tracks whether each is open. Every Show
 * method dispatches through the UI helper. There it returns early if its flag is already set;
 * otherwise it sets the flag and shows the view model. Once the show task finishes, the matching
 * Dispose method disposes the view model and clears the flag. An exception is logged and clears
 * the flag. The force-app-update view model is kept between shows and recreated only after
 * disposal, while the other three Show methods create a new view model on every call.
 */
using Log;
using WelleRo.Utilities;

using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels;

namespace DrasaVo.Core
{
    /// <summary>
    /// Show and destroy modal overlay viewModel (screen)
    /// for cache optimization 
    /// </summary>
    class ModalOverlayHelper : IModalOverlayHelper
    {
		#region ForceAppUpdate
		bool _isForceAppUpdateVMShowed = false;

        /// <summary>
        /// Built with the helper, so the first force-update show reuses this instance;
        /// DisposeForceAppUpdateViewModel sets it to null.
        /// </summary>
        ForceAppUpdateViewModel _forceAppUpdateViewModel = new ForceAppUpdateViewModel();

		/// <summary>
		/// The flag keeps a second request from stacking another overlay while one is shown. The
		/// view model instance is reused until disposed, then recreated on the next show.
		/// </summary>
		public void ShowForceAppUpdateModal()
		{
			var uiHelper = this.Resolve<DrasaVo.Core.Interfaces.IUiHelper>();
			uiHelper.DispatchAsync(async () =>
			{
				try
				{
					// The flag is checked and set inside the dispatched delegate, so a request
					// arriving while the screen is open returns without showing a second one.
					if (_isForceAppUpdateVMShowed)
					{
						return;
					}
					_isForceAppUpdateVMShowed = true;
					// After a dispose the field is null, so a fresh view model is built here; on
					// the first show the field-initialized one is used.
					_forceAppUpdateViewModel = _forceAppUpdateViewModel ?? new ForceAppUpdateViewModel();

					await this.Resolve<DrasaVo.Core.Interfaces.ISecondaryLayer>().Show(_forceAppUpdateViewModel)
					.ContinueWith((_) =>
					{
						DisposeForceAppUpdateViewModel();
					});
				}
				catch (System.Exception ex)
				{
					var logger = this.Resolve<ILogger>();
					logger.Log(Log.AlertLevels.Error, $"Error wile showing Force App Update overlay: {ex}");
					_isForceAppUpdateVMShowed = false;
				}
			});
		}

		public void DisposeForceAppUpdateViewModel()
		{
			_forceAppUpdateViewModel?.Dispose();
			_forceAppUpdateViewModel = null;
			// Clearing the field and the flag lets the next show build a new instance instead of
			// reusing a disposed one.
			_isForceAppUpdateVMShowed = false;
        }
        #endregion

        #region ConnectionDetails
        private ConnectionDetailsViewModel _connectionDetailsViewModel;
        bool _isConnectionDetailsVMShowed = false;

        public void ShowConnectionDetailsModal()
        {
            // A new view model is assigned on each call, before the dispatched code runs.
            _connectionDetailsViewModel = new ConnectionDetailsViewModel();
            var uiHelper = this.Resolve<DrasaVo.Core.Interfaces.IUiHelper>();
            uiHelper.DispatchAsync(async () =>
            {
                try
                {
                    if (_isConnectionDetailsVMShowed)
                    {
                        return;
                    }
                    _isConnectionDetailsVMShowed = true;

                    await this.Resolve<DrasaVo.Core.Interfaces.ISecondaryLayer>().Show(_connectionDetailsViewModel)
                    .ContinueWith((_) =>
                    {
                        DisposeConnectionDetailsViewModel();
                    });
                }
                catch (System.Exception ex)
                {
                    var logger = this.Resolve<ILogger>();
                    logger.Log(Log.AlertLevels.Error, $"Error wile showing Connection details overlay: {ex}");
                    _isConnectionDetailsVMShowed = false;
                }
            });
        }
        public void DisposeConnectionDetailsViewModel()
        {
            _connectionDetailsViewModel?.Dispose();
            // Unlike the force-update variant, the field is left set; the next Show call assigns a
            // new instance anyway.
            _isConnectionDetailsVMShowed = false;
        }
        #endregion
        
        #region WalkerViewModel
        private WalkerViewModel _WalkerViewModel;
        bool _isWalkerVMShowed = false;

        public void ShowWalkerModal()
        {
            _WalkerViewModel = new WalkerViewModel();
            var uiHelper = this.Resolve<DrasaVo.Core.Interfaces.IUiHelper>();
            uiHelper.DispatchAsync(async () =>
            {
                try
                {
                    if (_isWalkerVMShowed)
                    {
                        return;
                    }
                    _isWalkerVMShowed = true;

                    await this.Resolve<DrasaVo.Core.Interfaces.ISecondaryLayer>().Show(_WalkerViewModel)
                    .ContinueWith((_) =>
                    {
                        DisposeWalkerViewModel();
                    });
                }
                catch (System.Exception ex)
                {
                    var logger = this.Resolve<ILogger>();
                    logger.Log(Log.AlertLevels.Error, $"Error while showing walker details overlay: {ex}");
                    _isWalkerVMShowed = false;
                }
            });
        }
        /// <summary>
        /// Called from the show continuation, and public, so it can also be called to reset the
        /// walker screen's state directly.
        /// </summary>
        public void DisposeWalkerViewModel()
        {
            _WalkerViewModel?.Dispose();
            _isWalkerVMShowed = false;
        }
        #endregion

        #region LaunchScreenViewModel
        private LaunchScreenViewModel _LaunchScreenViewModel;
        bool _isLaunchVMShowed = false;
        public void ShowLaunchScreenModal()
        {
            _LaunchScreenViewModel = new LaunchScreenViewModel();
            var uiHelper = this.Resolve<DrasaVo.Core.Interfaces.IUiHelper>();
            uiHelper.DispatchAsync(async () =>
            {
                try
                {
                    if (_isLaunchVMShowed)
                    {
                        return;
                    }
                    _isLaunchVMShowed = true;

                    await this.Resolve<DrasaVo.Core.Interfaces.ISecondaryLayer>().Show(_LaunchScreenViewModel)
                    .ContinueWith((_) =>
                    {
                        DisposeLaunchScreenViewModel();
                    });
                }
                catch (System.Exception ex)
                {
                    var logger = this.Resolve<ILogger>();
                    logger.Log(Log.AlertLevels.Error, $"Error while showing launch Screen overlay: {ex}");
                    _isLaunchVMShowed = false;
                }
            });
        }
        /// <summary>
        /// Clears the flag after disposal so a later ShowLaunchScreenModal call passes the open
        /// check again.
        /// </summary>
        public void DisposeLaunchScreenViewModel()
        {
            _LaunchScreenViewModel?.Dispose();
            _isLaunchVMShowed = false;
        }
        #endregion
    }
}
