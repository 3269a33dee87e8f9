/*
 * Base class that runs a WFPManager's lifetime under a lock supplied by the subclass. Enable
 * builds the manager from names derived from FeatureName and the subclass GUIDs, installs its
 * engine, then calls AddFilters; Disable uninstalls the engine, drops the manager and calls
 * Cleanup. A non-null FilterManager is the only record that the feature is active, so a repeated
 * Enable or Disable is logged and skipped. Exceptions inside the locked work are logged, not
 * rethrown, so callers never learn of a failure from these methods.
 */
using WelleRo.Utilities;
using LanneDex;
using System;
using Log;

namespace QuaveVia
{
    public abstract class WfpLayerManager
    {
        #region Properties

        protected abstract string FeatureName { get; }
        /// <summary>
        /// Resolved from the default Catel service locator on every access, not cached, so each log
        /// call performs a lookup.
        /// </summary>
        protected static Log.ILogger Logger { get { return Catel.IoC.ServiceLocatorExtensions.ResolveType<Log.ILogger>(Catel.IoC.ServiceLocator.Default); } }
        /// <summary>
        /// Null means inactive. Enable and Disable read and assign it only while holding
        /// LockObject.
        /// </summary>
        protected WFPManager FilterManager { get; set; }
        /// <summary>
        /// Enable and Disable lock on this object, so two managers that return the same object
        /// serialize with each other.
        /// </summary>
        protected abstract object LockObject { get; }

        protected abstract System.Guid ManagerGuid { get; }

        protected abstract System.Guid ProviderGuid { get; }

        protected abstract System.Guid SublayerGuid { get; }
        #endregion

        #region Concrete class interface

        protected virtual void Disable()
        {
            try
            {
                // Logged before taking the lock so a caller blocked on it shows up as QUEUED. The
                // finally then logs COMPLETE on every exit.
                Logger.Log(Log.AlertLevels.Critical, FeatureName + " critical section QUEUED (Disable)");
                lock (LockObject)
                {
                    if (FilterManager != null)
                    {
                        try
                        {
                            Logger.Log(Log.AlertLevels.Info, "Disabling " + FeatureName + ".");
                            // If UninstallEngine throws, FilterManager stays set and Cleanup is
                            // skipped, so a later Disable tries the uninstall again.
                            FilterManager.UninstallEngine();
                            FilterManager = null;
                            Cleanup();
                        }
                        catch (AggregateException e)
                        {
                            Logger.LogAggregateException(Log.AlertLevels.Error, e, "An error occurred while disabling " + FeatureName);
                        }
                        catch (Exception e)
                        {
                            Logger.Log(Log.AlertLevels.Error, String.Format("An error occurred while disabling {0}: {1}", FeatureName, e));
                        }
                    }
                    else
                    {
                        Logger.Log(Log.AlertLevels.Info, FeatureName + " has not been activated, skipping disable request.");
                    }
                }
            }
            finally
            {
                Logger.Log(Log.AlertLevels.Critical, FeatureName + " critical section COMPLETE (Disable)");
            }
        }

        protected virtual void Enable()
        {
            try
            {
                Logger.Log(Log.AlertLevels.Critical, FeatureName + " critical section QUEUED (Enable)");
                lock (LockObject)
                {
                    // Example: Enable, Enable, Disable runs setup once, takes the already-active
                    // branch once, then tears down.
                    if (FilterManager == null)
                    {
                        Logger.Log(Log.AlertLevels.Trace, FeatureName + " initializing");
                        // When this returns false, Enable does nothing and logs nothing further,
                        // leaving FilterManager null.
                        if (CheckEnablePossible())
                        {
                            try
                            {
                                // Names are built from FeatureName, e.g.
                                // "VelneLor-TunnelIntegrity-Provider".
                                FilterManager = new WFPManager("VelneLor-" + FeatureName + "-Manager",
                                    "VelneLor-" + FeatureName + "-Provider",
                                    "VelneLor-" + FeatureName + "-SubLayer", ManagerGuid, ProviderGuid,
                                                               SublayerGuid);
                                if (FilterManager != null)
                                {
                                    // FilterManager is already assigned here, so if InstallEngine
                                    // or AddFilters throws, later Enable calls treat the feature
                                    // as active and skip it until Disable clears it.
                                    FilterManager.InstallEngine();
                                    AddFilters();
                                }
                                else
                                {
                                    OnManagerInitializationFailed();
                                    Logger.Log(Log.AlertLevels.Error, FeatureName + " WFPManager failed to initialize");
                                }
                            }
                            catch (AggregateException e)
                            {
                                Logger.LogAggregateException(Log.AlertLevels.Error, e, "An error occurred while enabling " + FeatureName);
                            }
                            catch (Exception e)
                            {
                                Logger.Log(Log.AlertLevels.Error, String.Format("An error occurred while enabling {0}: {1}", FeatureName, e));
                            }
                        }
                    }
                    else
                    {
                        OnEnableCalledWhileAlreadyActive();
                        Logger.Log(Log.AlertLevels.Info, FeatureName + " appears to be already active, skipping enable request.");
                    }
                }
            }
            finally
            {
                Logger.Log(Log.AlertLevels.Critical, FeatureName + " critical section COMPLETE (Enable)");
            }
        }
        #endregion

        #region Abstract methods for derived class implementation

        /// <summary>
        /// Concrete class adds its filters to the WFP layer.
        /// Called after manager initialization, inside of the
        /// lock.
        /// </summary>
        protected abstract void AddFilters();
        /// <summary>
        /// Checked inside the lock before any manager is created. Returning false turns Enable into
        /// a silent no-op.
        /// </summary>
        protected abstract bool CheckEnablePossible();
        /// <summary>
        /// Perform any post-manager removal operations here.
        /// Called while still inside the lock.
        /// </summary>
        protected abstract void Cleanup();

        /// <summary>
        /// Called inside the lock, before the skip is logged, when FilterManager is already set.
        /// </summary>
        protected abstract void OnEnableCalledWhileAlreadyActive();
        protected abstract void OnManagerInitializationFailed();
        #endregion
    }
}
