/*
 * Shows the installed applications as a searchable, name-sorted list and lets the user set one
 * per-app connection behavior (Mode) for a single app or for every listed app. The constructor
 * builds the items from the app scanner, wraps them in one ListCollectionView shared by the
 * filter, the sort and the bound FilteredApps property, and then queues a request that copies
 * stored behaviors onto matching items. Applying sends the changed items to the service over IPC,
 * disabling manipulation while the request runs. When a connection is active or being made, a
 * confirmation modal is shown first, and confirming also triggers a reconnect. The layer closes at
 * the end in every case.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;
using DrasaVo.Localization;
using DrasaVo.Core.Interfaces;
using CybeDex.ConnectionPerApp;
using CybeDex.Enums;
using CybeDex.Structs;
using CybeDex.Classes;
using IPC.Messages.PerApp;
using DrasaVo.Core.Services;
using JaltaVan.Channels;
using Log;
using WelleRo.Utilities;

namespace DrasaVo.ViewModels.Customize.ConnectionPerApp {
    /// <summary>
    /// Catel view model: state lives in registered PropertyData entries read and written through
    /// GetValue/SetValue, so the static registrations below must stay in step with the property
    /// names.
    /// </summary>
    public class ConnectionPerAppSettingViewModel : CustomizeFeatureViewModel, IConnectionPerAppSettingViewModel {
        protected override string ClassName { get; } = "ConnectionPerAppSettingViewModel";

        public ConnectionPerAppSettingViewModel() : base(Enums.Layers.AnimationStartingPosition.Right) {
            ApplyConfigurationChangesCommand = new TaskCommand(HandleApplyConfigurationChanges);

            _reconnectRequiredModal = new ConfirmationModalViewModel {
                HeadingText = Resources.ReconnectRequiredHeader,
                MessageText = Resources.ReconnectRequiredToApplyPerAppSettingsMessage,
                ConfirmButtonLabel = Resources.Reconnect.ToUpper(),
                CancelButtonLabel = Resources.Cancel_AllCaps,
            };

            IsManipulationEnabled = true;

            var appScanner = this.Resolve<IAppScanner>();
            // Each scanner entry becomes one item keyed by the dictionary key. Every item starts
            // at PerAppBehavior.None until stored behaviors are copied in by
            // UpdateAppListWithSavedListWithType.
            _installedApps = new(
                appScanner.GetApplications(includeAppsIcon: true)
                    .Select(app => new ApplicationItem {
                        AppIcon = app.Value.appIcon,
                        ApplicationName = app.Value.appDisplayName,
                        Key = app.Key,
                        ApplicationExecutablePathList = app.Value.appExecutables.ToList(),
                        ConnectionBehavior = PerAppBehavior.None
                    })
                    .ToList()
            );

            // The same view object is later assigned to FilteredApps, so the filter set here and
            // the sort added below both act on what the UI binds to.
            _masterFilteredAppsView = new(_installedApps);
            _masterFilteredAppsView.Filter = FilterAppByNameSearch;

            // Only queued on the dispatcher, so the stored-behavior lookup starts after the
            // constructor returns rather than inside it.
            UpdateAppsWithStoredAppViewFilter();

            FilteredApps = _masterFilteredAppsView;
            // Sorting by the ApplicationName property name given as a string, so renaming that
            // property on ApplicationItem would silently drop the sort.
            FilteredApps.SortDescriptions.Add(new("ApplicationName", ListSortDirection.Ascending));
        }

        public static readonly PropertyData ModeProperty = RegisterProperty(nameof(Mode), typeof(PerAppBehavior));
        public System.Windows.Input.ICommand ApplyConfigurationChangesCommand { get; }

        public bool IsManipulationEnabled {
            get => GetValue<bool>(IsManipulationEnabledProperty);
            set => SetValue(IsManipulationEnabledProperty, value);
        }
        public static readonly PropertyData ApplyToAllAppsProperty = RegisterProperty(nameof(ApplyToAllApps), typeof(bool));
        public static PropertyData AppNameProperty = RegisterProperty(nameof(AppName), typeof(string));
        public string AppName {
            get => GetValue<string>(AppNameProperty);
            set => SetValue(AppNameProperty, value);
        }

        public PerAppBehavior Mode {
            get => GetValue<PerAppBehavior>(ModeProperty);
            set => SetValue(ModeProperty, value);
        }

        public static PropertyData FilteredAppsProperty = RegisterProperty(nameof(FilteredApps), typeof(ICollectionView));
        public ICollectionView FilteredApps {
            get => GetValue<ICollectionView>(FilteredAppsProperty);
            set => SetValue(FilteredAppsProperty, value);
        }

        public bool ApplyToAllApps {
            get => GetValue<bool>(ApplyToAllAppsProperty);
            set => SetValue(ApplyToAllAppsProperty, value);
        }

        /// <summary>
        /// The change callback refreshes the view's filter on every edit of the search text.
        /// </summary>
        public static PropertyData SearchStringProperty = RegisterProperty(nameof(SearchString), typeof(string), null,
            (sender, e) => HandleSearchStringUpdate(sender, e));
        public static readonly PropertyData IsManipulationEnabledProperty = RegisterProperty(nameof(IsManipulationEnabled), typeof(bool));

        public string SearchString {
            get => GetValue<string>(SearchStringProperty);
            set => SetValue(SearchStringProperty, value);
        }

        /// <summary>
        /// The async lookup is started but not awaited, so Refresh runs as soon as the IPC request
        /// is in flight, before any stored behavior has been applied.
        /// </summary>
        public void UpdateAppsWithStoredAppViewFilter() => Application.Current.Dispatcher.BeginInvoke(new Action(() => {
            UpdateAppListWithSavedListWithType();
            _masterFilteredAppsView.Refresh();
        }));

        public async Task UpdateAppListWithSavedListWithType() {
            var logger = this.Resolve<ILogger>();
            try {
                var communicator = this.Resolve<ICommunicator>();
                var response = await communicator
                    .Send<PerAppRequestIpcMessage, PerAppResponseIpcMessage>(
                        message: PerAppRequestIpcMessage.Request,
                        token: System.Threading.CancellationToken.None,
                        timeout: TimeSpan.FromMinutes(1),
                        tag: communicator.GetNewTag())
                    .ConfigureAwait(true);
                // A response without a list leaves every item at its current behavior.
                if (response.PerApps == null) { return; }
                // Enumerating the view yields only items passing the current filter. If none do,
                // nothing is applied.
                if (_masterFilteredAppsView.Count > 0) {
                    foreach (ApplicationItem item in _masterFilteredAppsView) {
                        // Items are matched to stored entries by display name alone. If two
                        // entries share a name, the last one wins.
                        foreach (var perAppItemInfo in response.PerApps) {
                            if (perAppItemInfo.ApplicationName == item.ApplicationName) {
                                // Parsing ignores case, so "bypass" and "Bypass" map to the same
                                // member. An unrecognised mode string throws, is caught below and
                                // logged, and leaves the remaining items unchanged.
                                item.ConnectionBehavior = (PerAppBehavior)Enum.Parse(typeof(PerAppBehavior), perAppItemInfo.ConnectionMode, true);
                            }
                        }
                    }
                    return;
                }
            } catch (Exception e) {
                logger.Log(AlertLevels.Error, $"Unexpected error while trying to respond to {nameof(PerAppRequestIpcMessage)}: {e}");
            }
        }

        /// <summary>
        /// Culture-aware, case-insensitive substring match: search "fox" keeps "Firefox". An empty
        /// search keeps every item, and non-ApplicationItem objects or items without a name are
        /// hidden while a search is active.
        /// </summary>
        private bool FilterAppByNameSearch(object item) {
            if (!string.IsNullOrEmpty(SearchString)) {
                if (!(item is ApplicationItem app)) return false;
                var appName = app.ApplicationName;
                if (appName is null) return false;
                var searchString = SearchString;
                if (string.IsNullOrEmpty(searchString)) return false;
                return System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(appName, searchString, System.Globalization.CompareOptions.IgnoreCase) >= 0;
            }
            return true;
        }

        private async Task HandleApplyConfigurationChanges() {
            var connectionService = this.Resolve<IConnectionService>();
            // A modal and reconnect are needed only when the status is Connected or
            // TransitioningToConnect. Otherwise changes are applied directly.
            if (connectionService != null &&
                (connectionService.ConnectionState.Status == CybeDex.Enums.ConnectionStatus.Connected ||
                 connectionService.ConnectionState.Status == CybeDex.Enums.ConnectionStatus.TransitioningToConnect)) {
                // If the user cancels or the modal fails, nothing is applied, but the layer is
                // still closed below.
                if (await ShowReconnectRequiredModal()) {
                    await ApplyConfigChanges();
                    await this.Resolve<IConnectionService>().TryConnect(fenlatecConnectCause: WelleRo.TeltaLix.Enums.FenlatecConnectCause.PerAppSettings);
                }
            } else {
                await ApplyConfigChanges();
            }

            // Runs on every path, including a declined modal.
            await this.Resolve<ISecondaryLayer>().Close(this);
        }

        private async Task ApplyConfigChanges() {
            try {
                // Locks the UI against edits while the list is built and sent. The finally block
                // unlocks it even on timeout or error.
                IsManipulationEnabled = false;
                var connectionService = this.Resolve<IConnectionService>();
                var appsToUpdate = new List<ApplicationItemInfo>();
                // Iterates the filtered view, so with a search active, "apply to all" only reaches
                // the apps currently shown.
                foreach (ApplicationItem app in FilteredApps) {
                    // Single-app mode stops at the first item whose name equals AppName. If none
                    // matches, an empty list is still sent.
                    if (app.ApplicationName == AppName && !ApplyToAllApps) {
                        app.ConnectionBehavior = Mode;
                        var updatedApp = new ApplicationItemInfo(app.ApplicationName, app.ConnectionBehavior, app.ApplicationExecutablePathList);
                        appsToUpdate.Add(updatedApp);
                        break;
                    } else if (ApplyToAllApps) {
                        app.ConnectionBehavior = Mode;
                        var updatedApp = new ApplicationItemInfo(app.ApplicationName, app.ConnectionBehavior, app.ApplicationExecutablePathList);
                        appsToUpdate.Add(updatedApp);
                    }
                }

                var communicator = this.Resolve<ICommunicator>();
                // ConfigureAwait(false) means the lines after this await, including the finally
                // block, may run off the UI thread.
                _ = await communicator
                    .Send<PerAppRequestIpcMessage, PerAppResponseIpcMessage>(
                        message: new PerAppRequestIpcMessage(appsToUpdate),
                        token: System.Threading.CancellationToken.None,
                        timeout: TimeSpan.FromSeconds(15),
                        tag: communicator.GetNewTag())
                    .ConfigureAwait(false);

                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, $"Per App List Updated");

                // Reset only after a successful send. On timeout or error ApplyToAllApps keeps its
                // value.
                ApplyToAllApps = false;
            } catch (TimeoutException) {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Getting Per App List timed out");
            } catch (Exception e) {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Error while requesting updated  Per App list from service: {e}");
            } finally {
                IsManipulationEnabled = true;
            }
        }

        private async Task<bool> ShowReconnectRequiredModal() {
            // Marshalled through IUiHelper so the overlay is shown and awaited on the UI side. Any
            // exception results in false, which the caller treats as a decline.
            return await this.Resolve<IUiHelper>().DispatchAsync(async () => {
                bool confirmed = false;
                try {
                    var overlays = this.Resolve<IOverlayLayer>();
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, ClassName + "::ShowReconnectRequiredModal: Showing confirmation modal.");
                    await overlays.Show(DrasaVo.Core.Interfaces.Overlays.ConfirmationModal, _reconnectRequiredModal);

                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, ClassName + "::ShowReconnectRequiredModal: Waiting for confirmation...");
                    await overlays.WaitForClose(Overlays.ConfirmationModal);
                    // Read only after the overlay has closed, so it reflects the user's final
                    // choice.
                    confirmed = _reconnectRequiredModal.Confirmed;
                } catch (Exception e) {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, ClassName + "::ShowReconnectRequiredModal: An error occurred in async context: " + e.Message + ".");
                }

                return confirmed;
            });
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings) {
            if (e.PropertyName == ModeProperty.Name) {
                // Any value that is not a PerAppBehavior, including null, falls back to None.
                Mode = e.NewValue is PerAppBehavior newValue ? newValue : PerAppBehavior.None;
            } else if (e.PropertyName == ApplyToAllAppsProperty.Name) {
                // Unboxing requires NewValue to be a bool. A null value would throw here.
                ApplyToAllApps = (bool)e.NewValue;
            }
        }

        private readonly ListCollectionView _masterFilteredAppsView;
        private ObservableCollection<ApplicationItem> _installedApps;
        /// <summary>
        /// Static, so all instances share one modal, and each constructor replaces it with a fresh
        /// one.
        /// </summary>
        private static ConfirmationModalViewModel _reconnectRequiredModal;

        private void RefreshApps() => Application.Current.Dispatcher.BeginInvoke(new Action(() => _masterFilteredAppsView.Refresh()));

        /// <summary>
        /// Static because it is passed to the static SearchStringProperty registration. The
        /// instance arrives as sender and is refreshed through the dispatcher.
        /// </summary>
        private static void HandleSearchStringUpdate(object sender, AdvancedPropertyChangedEventArgs e) {
            if (!(sender is null) && sender is ConnectionPerAppSettingViewModel viewModel) {
                viewModel.RefreshApps();
            }
        }

        /// <summary>
        /// Only forwards to the base class. Nothing here unhooks the view, the filter or the modal.
        /// </summary>
        protected override void Dispose(bool isDisposing) {
            base.Dispose(isDisposing);
        }
    }
}
