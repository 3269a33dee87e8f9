/*
 * Shows the force-update overlay through the secondary layer inside a dispatched delegate. A
 * shared flag keeps a second overlay from opening while one is up. When the show task ends, the
 * view model is disposed and cleared, so the next show builds a fresh one.
 */
using System;

using WelleRo.Utilities;

using Log;

using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels;

namespace DrasaVo.Core
{
    /// <summary>
    /// Keeps a view model until it is disposed, then makes a new one for the next show, and a flag
    /// so that only one force-update overlay is shown at a time.
    /// </summary>
    internal class ForceAppUpdateHelper : IForceAppUpdateHelper
    {
        #region Fields
        ForceAppUpdateViewModel _forceAppUpdateViewModel = new ForceAppUpdateViewModel();
        bool _isForceAppUpdateVMShowed = false;
        #endregion


        #region Methods

        public void ShowForceAppUpdateModal()
        {
            this.Resolve<IUiHelper>().DispatchAsync(async () =>
            {
                try
                {
                    // A call made while an overlay is already shown returns here.
                    if (_isForceAppUpdateVMShowed)
                    {
                        return;
                    }

                    _isForceAppUpdateVMShowed = true;
                    // A previous dispose set the field to null, so a new view model is built here.
                    _forceAppUpdateViewModel = _forceAppUpdateViewModel ?? new ForceAppUpdateViewModel();
                    await this.Resolve<ISecondaryLayer>().Show(_forceAppUpdateViewModel)
                        .ContinueWith(__ =>
                    {
                        // The continuation runs whether the show task completes, faults or is
                        // cancelled, so the flag is reset in each case.
                        DisposeForceAppUpdateViewModel();
                    });
                }
                catch (Exception e)
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Error, $"Error wile showing Force App Update overlay: {e}");
                    // Clearing the flag after a failure lets a later call try again.
                    _isForceAppUpdateVMShowed = false;
                }
            });
        }

        public void DisposeForceAppUpdateViewModel()
        {
            _forceAppUpdateViewModel?.Dispose();
            _forceAppUpdateViewModel = null;
            _isForceAppUpdateVMShowed = false;
        }

        #endregion
    }
}
