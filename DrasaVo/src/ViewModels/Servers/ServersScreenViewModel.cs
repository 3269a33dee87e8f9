/*
 * Backs a WPF server-picker screen. One ObservableCollection of ServerViewModel items feeds six
 * ListCollectionViews, which differ only in filter, custom sort and grouping, and each view is
 * exposed as a Catel property for binding. UpdateServerList fills and reconciles the collection
 * from the servers service at construction and again on each ServerListUpdatedMessage. Selection,
 * favourite and latency changes arrive through messages and per-item events. Changes to the
 * collection and its items are mostly queued on the application dispatcher with BeginInvoke, so
 * view refreshes run on the UI thread in queue order, and the chosen sort and the favourites list
 * are persisted through IUiSettings.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Catel.Collections;
using Catel.Data;
using Catel.MVVM;
using Catel.Messaging;
using CybeDex;
using CybeDex.Structs;
using DrasaVo.Core.Helpers;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Enums.Servers;
using DrasaVo.Messages;
using DrasaVo.Messages.SettingsMessages;
using DrasaVo.Views.Servers;
using WelleRo.Utilities;

namespace DrasaVo.ViewModels.Servers
{
    public class ServersScreenViewModel : FenlatecViewModel, IServersScreenViewModel
    {
        public ICommand MenuButtonCommand { get; }

        /// <summary>
        /// Catel property registrations; each value lives in Catel's property bag and is read and
        /// written through GetValue/SetValue in the wrapper properties below.
        /// </summary>
        public static PropertyData FavoriteServersProperty = RegisterProperty("FavoriteServers", typeof(ICollectionView), null);

        public static PropertyData FilteredServersProperty = RegisterProperty("FilteredServers", typeof(ICollectionView), null);

        public static PropertyData LatencySortedServersProperty = RegisterProperty("LatencySortedServers", typeof(ICollectionView), null);

        public static PropertyData NameSortedServersProperty = RegisterProperty("NameSortedServers", typeof(ICollectionView), null);

        public static PropertyData RegionSortedServersProperty = RegisterProperty("RegionSortedServers", typeof(ICollectionView), null);

        /// <summary>
        /// HandleSearchStringUpdate is the change callback, so each new search text queues a
        /// refresh of the name-search view.
        /// </summary>
        public static PropertyData SearchStringProperty = RegisterProperty("SearchString", typeof(string), null, HandleSearchStringUpdate);

        public static PropertyData ExpandedRegionProperty = RegisterProperty("ExpandedRegion", typeof(string), null);

        /// <summary>
        /// HandleSortUpdate runs when Sort changes, persisting the new value and refreshing the
        /// latency view.
        /// </summary>
        public static PropertyData SortProperty = RegisterProperty("Sort", typeof(ServerSort), null, HandleSortUpdate);

        public static PropertyData FastestServerVMProperty = RegisterProperty("FastestServerVM", typeof(ServerViewModel), new ServerViewModel());

        public static PropertyData CurrentServerProperty = RegisterProperty("CurrentServer", typeof(ICollectionView), null);

        public static readonly PropertyData UpdateServiceProperty = RegisterProperty(nameof(UpdateService), typeof(IUpdateService));
        public static readonly PropertyData IsUpdateAvailableProperty = RegisterProperty(nameof(IsUpdateAvailable), typeof(bool));

        /// <summary>
        /// Catel model property; IsUpdateAvailable below is mapped from it.
        /// </summary>
        [Model]
        private IUpdateService UpdateService
        {
            get { return GetValue<IUpdateService>(UpdateServiceProperty); }
            set { SetValue(UpdateServiceProperty, value); }
        }

        /// <summary>
        /// Catel fills this from the same-named property of the UpdateService model, which is why
        /// there is no setter here.
        /// </summary>
        [ViewModelToModel(nameof(UpdateService))]
        public bool IsUpdateAvailable
        {
            get { return GetValue<bool>(IsUpdateAvailableProperty);  }
        }

        /// <summary>
        /// Single source collection shared by all six views; adding or removing an item is what
        /// makes each view filter and place it again.
        /// </summary>
        private readonly ObservableCollection<ServerViewModel> _masterServerList;
        /// <summary>
        /// Selected server as the settings see it: the fastest-server entry when
        /// FastestServerIsSelected is true, otherwise the servers service's current server, falling
        /// back to the fastest-server entry when the service or its value is null.
        /// </summary>
        private VpnServerInfo CurrentlySelectedServer =>
            TryResolve<ISimpleSettingsService>()?.FastestServerIsSelected ?? false ?
                ServersService.FastestServer :
                TryResolve<IServersService>()?.CurrentServer ?? ServersService.FastestServer;

        public ServerViewModel FastestServerVM
        {
            get { return GetValue<ServerViewModel>(FastestServerVMProperty); }
        }
        /// <summary>
        /// Filter for the current-server view: an item passes if it is flagged selected, or if its
        /// Fqdn equals GetCurrentServer's, so the current server shows even before its IsSelected
        /// flag is set.
        /// </summary>
        private bool FilterCurrentServer(object obj)
        {
            if (!(obj is ServerViewModel serverViewModel))
            {
                return false;
            }

            if (!serverViewModel.IsSelected)
            {
               return GetCurrentServer().Fqdn.Equals(serverViewModel.Fqdn);
            }

            return true;
        }

        /// <summary>
        /// Available (non-favourite) lists keep items that are not favourite, not the current
        /// server by Fqdn and not flagged selected, so the current server shows only in the
        /// current-server view.
        /// </summary>
        private bool FilterNotSelectedInAvailableServers(object obj)
        {
            if (!(obj is ServerViewModel serverViewModel))
            {
                return false;
            }

            return !serverViewModel.IsFavorite && (!GetCurrentServer().Fqdn.Equals(serverViewModel.Fqdn) && !serverViewModel.IsSelected);
        }
        /// <summary>
        /// Same exclusion of the current and selected server as the available filter, but keeping
        /// only favourites.
        /// </summary>
        private bool FilterNotSelectedInFavoriteServers(object obj)
        {
            if (!(obj is ServerViewModel serverViewModel))
            {
                return false;
            }

            return serverViewModel.IsFavorite && (!GetCurrentServer().Fqdn.Equals(serverViewModel.Fqdn) && !serverViewModel.IsSelected);
        }

        /// <summary>
        /// Unlike CurrentlySelectedServer this ignores the FastestServerIsSelected setting and
        /// falls back to the fastest-server entry only when the service or its value is null.
        /// </summary>
        private VpnServerInfo GetCurrentServer()
        {
            return this.ResolveOrDefault<IServersService>()?.CurrentServer ?? ServersService.FastestServer;
        }
        public ICollectionView CurrentServer
        {
            get { return GetValue<ICollectionView>(CurrentServerProperty); }
            set { SetValue(CurrentServerProperty, value); }
        }

        public ICollectionView FavoriteServers
        {
            get { return GetValue<ICollectionView>(FavoriteServersProperty); }
            set { SetValue(FavoriteServersProperty, value); }
        }
        public ICollectionView FilteredServers
        {
            get { return GetValue<ICollectionView>(FilteredServersProperty); }
            private set { SetValue(FilteredServersProperty, value); }
        }

        public ICollectionView LatencySortedServers
        {
            get { return GetValue<ICollectionView>(LatencySortedServersProperty); }
            private set { SetValue(LatencySortedServersProperty, value); }
        }

        public ICollectionView NameSortedServers
        {
            get { return GetValue<ICollectionView>(NameSortedServersProperty); }
            private set { SetValue(NameSortedServersProperty, value); }
        }

        public ICollectionView RegionSortedServers
        {
            get { return GetValue<ICollectionView>(RegionSortedServersProperty); }
            private set { SetValue(RegionSortedServersProperty, value); }
        }

        public string SearchString
        {
            get { return GetValue<string>(SearchStringProperty); }
            set { SetValue(SearchStringProperty, value); }
        }

        public string ExpandedRegion
        {
            get { return GetValue<string>(ExpandedRegionProperty); }
            set { SetValue(ExpandedRegionProperty, value); }
        }

        public ServerSort Sort
        {
            get { return GetValue<ServerSort>(SortProperty); }
            set { SetValue(SortProperty, value); }
        }

        /// <summary>
        /// Views are built once in the constructor over _masterServerList and never replaced; the
        /// public properties point at them.
        /// </summary>
        private readonly ListCollectionView _masterFilteredServersView;

        private readonly ListCollectionView _masterLatencySortedServersView;

        private readonly ListCollectionView _masterNameSortedServersView;

        private readonly ListCollectionView _masterRegionSortedServersView;

        private readonly ListCollectionView _masterFavoriteServersView;
        private readonly ListCollectionView _masterCurrentServerView;

        /// <summary>
        /// Orders ServerViewModel items for a ListCollectionView's CustomSort by name, latency or
        /// region; each view gets its own instance with a fixed Sort mode.
        /// </summary>
        private class ServerViewModelComparer : IComparer, IComparer<ServerViewModel>
        {
            public ServerSort Sort { get; set; }

            private enum Comparison
            {
                FirstComesBeforeSecond = -1,
                FirstAndSecondEqual = 0,
                SecondComesBeforeFirst = 1
            }

            /// <summary>
            /// Non-generic entry point used by ListCollectionView: a ServerViewModel sorts before
            /// any other object, and two non-ServerViewModel objects compare equal.
            /// </summary>
            public int Compare(object x, object y)
            {
                if (x is ServerViewModel model1)
                {
                    return y is ServerViewModel ? Compare(model1, (ServerViewModel) y) : -1;
                }

                return y is ServerViewModel ? 1 : 0;
            }

            /// <summary>
            /// Nulls sort last. Any Sort value other than Latency or Region, Alphabetical included,
            /// falls through to name order.
            /// </summary>
            public int Compare(ServerViewModel x, ServerViewModel y)
            {
                if (x == null)
                {
                    return y == null ? 0 : 1;
                }
                if (y == null)
                {
                    return -1;
                }

                var comparison = Sort == ServerSort.Latency ? CompareServersByLatency(x, y)
                    : (Sort == ServerSort.Region ? CompareServersByRegion(x, y)
                        : CompareServersByName(x, y));

                return (int)comparison;
            }

            /// <summary>
            /// Culture-aware comparison of FriendlyName; the comparer's int passes through the
            /// cast, so only its sign carries meaning.
            /// </summary>
            private Comparison CompareServersByName(ServerViewModel first, ServerViewModel second)
            {
                if (first == null || second == null)
                {
                    throw new ArgumentNullException(first == null ? nameof(first) : nameof(second));
                }

                return (Comparison)_stringComparer.Compare(first.FriendlyName, second.FriendlyName);
            }

            /// <summary>
            /// Measured servers come first in ascending latency and servers without a latency go
            /// last; ties at either level fall back to name. Example: 40 ms against null gives
            /// FirstComesBeforeSecond, and 40 ms against 40 ms is decided by FriendlyName.
            /// </summary>
            private Comparison CompareServersByLatency(ServerViewModel first, ServerViewModel second)
            {
                if (first == null || second == null)
                {
                    throw new ArgumentNullException(first == null ? nameof(first) : nameof(second));
                }

                TimeSpan? firstLatency = first.Latency;
                TimeSpan? secondLatency = second.Latency;

                if (firstLatency == null)
                {
                    return secondLatency == null ?
                        CompareServersByName(first, second) :
                        Comparison.SecondComesBeforeFirst;
                }
                
                if (secondLatency == null)
                {
                    return Comparison.FirstComesBeforeSecond;
                }

                Comparison latencyComparison = ToComparison(firstLatency.Value.CompareTo(secondLatency.Value));

                return latencyComparison == Comparison.FirstAndSecondEqual ?
                    CompareServersByName(first, second) :
                    latencyComparison;
            }

            /// <summary>
            /// Culture-aware Region order with FriendlyName as tiebreak, so servers inside each
            /// region group are alphabetical.
            /// </summary>
            private Comparison CompareServersByRegion(ServerViewModel first, ServerViewModel second)
            {

                if (first == null || second == null)
                {
                    throw new ArgumentNullException(first == null ? nameof(first) : nameof(second));
                }

                string firstRegion = first.Region;
                string secondRegion = second.Region;
                Comparison result = ToComparison(_stringComparer.Compare(firstRegion, secondRegion));

                return result == Comparison.FirstAndSecondEqual ?
                    CompareServersByName(first, second) :
                    result;
            }

            /// <summary>
            /// Collapses any int comparer result to -1, 0 or 1; for example 7 becomes
            /// SecondComesBeforeFirst.
            /// </summary>
            private Comparison ToComparison(int x)
            {
                if (x == 0)
                {
                    return Comparison.FirstAndSecondEqual;
                }
                if (x < 0)
                {
                    return Comparison.FirstComesBeforeSecond;
                }

                return Comparison.SecondComesBeforeFirst;
            }

            /// <summary>
            /// Current-culture comparer, so name and region order follow the user's locale rules.
            /// </summary>
            private IComparer _stringComparer = StringComparer.CurrentCulture;
        }

        /// <summary>
        /// Static and shared across instances; only the region view adds it, giving one group per
        /// distinct Region value.
        /// </summary>
        private static readonly GroupDescription RegionGroupDescription = new PropertyGroupDescription("Region");

        private readonly Random _pingUpdateDelay;

        /// <summary>
        /// Builds every view over the same collection, publishes them, registers message handlers
        /// and then queues the first selection pass and list load.
        /// </summary>
        public ServersScreenViewModel()
        {
            _masterServerList = new ObservableCollection<ServerViewModel>();
            _pingUpdateDelay = new Random();
            // The only view driven by the search box; FilterServer never replaces its filter.
            _masterFilteredServersView = new ListCollectionView(_masterServerList)
            {
                CustomSort = new ServerViewModelComparer { Sort = ServerSort.Alphabetical },
                Filter = FilterServerByNameSearch
            };

            // FilterServer, called below, replaces this IsNotFavoriteServer filter on the latency,
            // name and region views, and the favourite view's filter, with selection-aware ones.
            _masterLatencySortedServersView = new ListCollectionView(_masterServerList)
            {
                CustomSort = new ServerViewModelComparer { Sort = ServerSort.Latency },
                Filter = IsNotFavoriteServer
            };

            _masterNameSortedServersView = new ListCollectionView(_masterServerList)
            {
                CustomSort = new ServerViewModelComparer { Sort = ServerSort.Alphabetical },
                Filter = IsNotFavoriteServer
            };

            _masterRegionSortedServersView = new ListCollectionView(_masterServerList)
            {
                CustomSort = new ServerViewModelComparer { Sort = ServerSort.Region },
                Filter = IsNotFavoriteServer
            };

            _masterFavoriteServersView = new ListCollectionView(_masterServerList)
            {
                CustomSort = new ServerViewModelComparer { Sort = ServerSort.Alphabetical },
                Filter = IsFavoriteServer
            };
            // No sort and no filter here; FilterServer assigns its filter.
            _masterCurrentServerView = new ListCollectionView(_masterServerList);

            // Must run after all views exist, since it sets filters on five of them.
            FilterServer();
            _masterRegionSortedServersView.GroupDescriptions.Add(RegionGroupDescription);
            FilteredServers = _masterFilteredServersView;
            LatencySortedServers = _masterLatencySortedServersView;
            NameSortedServers = _masterNameSortedServersView;
            RegionSortedServers = _masterRegionSortedServersView;
            FavoriteServers = _masterFavoriteServersView;
            CurrentServer = _masterCurrentServerView;
            // IOverflow is resolved each time the command executes, not at construction.
            MenuButtonCommand = new Command(() => { Resolve<IOverflow>().Open(); });

            // Restores the last saved sort, defaulting to Alphabetical when no settings service is
            // registered.
            Sort = TryResolve<IUiSettings>()?.ServerScreenSort ?? ServerSort.Alphabetical;
            SelectedServerChangedMessage.Register(this, HandleSelectedServerChangedMessage);

            FastestServerIsSelectedChangedMessage.Register(this, HandleFastestServerIsSelectedChangeMessage);
            ServerListUpdatedMessage.Register(this, HandleServerListUpdatedMessage);
            ExpandedRegionChangedMessage.Register(this, HandleExpandedRegionChangeMessage);

            UpdateService = this.ResolveOrDefault<IUpdateService>();

            // Both calls only queue dispatcher work, so the selection pass runs first while the
            // list is still empty; it then only updates FastestServerVM and the filters, and new
            // items take IsSelected from UpdateServerList itself.
            UpdateSelectedServer();
            // Null when the service is missing or has no server list, which UpdateServerList
            // handles by clearing the collection.
            UpdateServerList(TryResolve<IServersService>()?.Servers?.ToList());
        }

        /// <summary>
        /// Assigning Filter on a ListCollectionView re-evaluates it over every item, so reassigning
        /// the same delegates is how the views pick up a changed selection or current server.
        /// </summary>
        private void FilterServer()
        {
            _masterCurrentServerView.Filter = FilterCurrentServer;
            _masterFavoriteServersView.Filter = FilterNotSelectedInFavoriteServers;
            _masterLatencySortedServersView.Filter = FilterNotSelectedInAvailableServers;
            _masterNameSortedServersView.Filter = FilterNotSelectedInAvailableServers;
            _masterRegionSortedServersView.Filter = FilterNotSelectedInAvailableServers;
        }
        /// <summary>
        /// Returns early if already disposed; message handlers are unregistered only on explicit
        /// disposal, after which the messenger stops calling this instance.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (IsDisposed)
            {
                return;
            }

            base.Dispose(isDisposing);

            if (isDisposing)
            {
                SelectedServerChangedMessage.Unregister(this, HandleSelectedServerChangedMessage);
                FastestServerIsSelectedChangedMessage.Unregister(this, HandleFastestServerIsSelectedChangeMessage);
                ServerListUpdatedMessage.Unregister(this, HandleServerListUpdatedMessage);
                ExpandedRegionChangedMessage.Unregister(this, HandleExpandedRegionChangeMessage);
            }
        }

        private void HandleFastestServerIsSelectedChangeMessage(FastestServerIsSelectedChangedMessage msg)
        {
            if (msg == null)
            {
                return;
            }

            UpdateSelectedServer();
        }
        private void HandleSelectedServerChangedMessage(SelectedServerChangedMessage msg)
        {
            if (msg == null)
            {
                return;
            }

            UpdateSelectedServer();
        }

        /// <summary>
        /// Data is copied with ToList before the dispatcher callback captures it.
        /// </summary>
        private void HandleServerListUpdatedMessage(ServerListUpdatedMessage msg)
        {
            if (msg?.Data == null)
            {
                return;
            }

            UpdateServerList(msg.Data.ToList());
        }

        /// <summary>
        /// Skips an identical value so ExpandedRegion is not set again.
        /// </summary>
        private void HandleExpandedRegionChangeMessage(ExpandedRegionChangedMessage msg)
        {
            if (msg == null || msg.Data == ExpandedRegion)
            {
                return;
            }

            ExpandedRegion = msg.Data;
        }

        /// <summary>
        /// Static Catel callback; sender is the view model whose SearchString changed.
        /// </summary>
        private static void HandleSearchStringUpdate(object sender, AdvancedPropertyChangedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }
            
            if (sender is ServersScreenViewModel vm)
            {
                vm.UpdateServersViewFilter();
            }
        }

        /// <summary>
        /// Saves the new sort and then refreshes only the latency view on the dispatcher, since the
        /// name and region views keep fixed comparers. When IUiSettings cannot be resolved, nothing
        /// is saved and no refresh is queued.
        /// </summary>
        private static void HandleSortUpdate(object sender, AdvancedPropertyChangedEventArgs e)
        {
            if (!(sender is ServersScreenViewModel vm))
            {
                return;
            }
            IUiSettings uiSettings = vm.TryResolve<IUiSettings>();
            if (uiSettings == null)
            {
                return;
            }
            uiSettings.ServerScreenSort = vm.Sort;
            uiSettings.Save();
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { vm.LatencySortedServers.Refresh(); }));
        }
        /// <summary>
        /// Raised by an item when a ping result arrives; an unchanged latency does nothing. In
        /// Latency sort, EditItem followed by CommitEdit makes the ListCollectionView move just
        /// that item to its sorted position instead of refreshing the whole view. Tags for all
        /// servers are then recomputed, because one server's rank can shift the others.
        /// </summary>
        private void HandleServerPing(ServerViewModel server, TimeSpan? oldLatency, TimeSpan? newLatency)
        {
            if (server == null || Equals(oldLatency, newLatency))
            {
                return;
            }

            if (Sort == ServerSort.Latency)
            {
                IEditableCollectionView editView =
                    LatencySortedServers as IEditableCollectionView;
                editView.EditItem(server);
                editView.CommitEdit();
            }
            UpdateLatencyTypeForAllServers(_masterServerList);
        }

        /// <summary>
        /// Only IsFavorite changes matter; the server is re-added so the favourite and available
        /// views filter it again.
        /// </summary>
        private void HandleServerFavoriteChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is ServerViewModel vm && e.PropertyName == ServerViewModel.IsFavoriteProperty.Name)
            {
                UpdateServerSortFor(vm);
                // Semicolon-joined Fqdns, the format UpdateServerList splits when marking
                // favourites. The string is built on the calling thread, so only the settings
                // write runs in the background task.
                string favoritesString = string.Join(";", _masterServerList.Where(s => s.IsFavorite).ToList().Select(s => s.Fqdn));
                Task.Run(() =>
                {
                    IUiSettings uiSettings = this.Resolve<IUiSettings>();
                    uiSettings.Favorites = favoritesString;
                    uiSettings.Save();
                });
            }
        }

        /// <summary>
        /// On the dispatcher, sets IsSelected on each item matching the current selection, clears
        /// it on selected items that no longer match, then reapplies all filters.
        /// </summary>
        private void UpdateSelectedServer()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Read once for both item loops; the FastestServerVM check reads the property
                // again.
                VpnServerInfo newlySelectedServer = CurrentlySelectedServer;

                FastestServerVM.IsSelected = (CurrentlySelectedServer.Equals(ServersService.FastestServer));
                _masterServerList
                    .Where(s => newlySelectedServer.Matches(s.ToServerInfo()))
                    .ForEach(s => { s.IsSelected = true; });

                _masterServerList
                    .Where(s => s.IsSelected && !newlySelectedServer.Matches(s.ToServerInfo()))
                    .ForEach(s => { s.IsSelected = false; });

                FilterServer();
            }));
        }

        /// <summary>
        /// Copies fields of a fresh VpnServerInfo onto an existing item. Returns true only when
        /// Name, Status or Region changed, the fields the caller re-sorts for; selection, flag path
        /// and protocols are updated without affecting the result. A null item returns false.
        /// </summary>
        private bool UpdateServer(ServerViewModel outdated, VpnServerInfo updated)
        {
            if (outdated == null)
            {
                return false;
            }

            bool changed = false;

            bool selected = updated.Matches(CurrentlySelectedServer);
            if (selected != outdated.IsSelected)
            {
                outdated.IsSelected = selected;
            }

            if (!string.Equals(outdated.FlagSource, updated.FlagFilePath))
            {
                outdated.FlagSource = updated.FlagFilePath;
            }

            if (!string.Equals(outdated.Name, updated.Location))
            {
                outdated.Name = updated.Location;
                changed = true;
            }

            if (outdated.Status != updated.Status)
            {
                outdated.Status = updated.Status;
                changed = true;
            }

            if (outdated.Region != updated.Region)
            {
                outdated.Region = updated.Region;
                changed = true;
            }

            if (!Equals(outdated.SupportedProtocols, updated.SupportedProtocols))
            {
                outdated.SupportedProtocols = updated.SupportedProtocols;
            }

            return changed;
        }

        /// <summary>
        /// Removing and re-adding makes each view filter and place the item again; if the item is
        /// no longer in the list, nothing is added.
        /// </summary>
        private void UpdateServerSortFor(ServerViewModel server)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Need to remove and re-add the server for the favorites list to just update the new favorite
                if (_masterServerList.Remove(server))
                {
                    _masterServerList.Add(server);
                }
            }));
        }

        /// <summary>
        /// Reconciles the items with newList on the dispatcher: matching servers are updated in
        /// place, unknown ones are added with selection and favourite state, and items matching
        /// nothing in newList are removed and disposed. A null or empty list clears the collection.
        /// </summary>
        private void UpdateServerList(IList<VpnServerInfo> newList)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (newList == null || newList.Count <= 0)
                {
                    _masterServerList.Clear();
                    return;
                }

                IList<VpnServerInfo> newServerList = newList;
                ObservableCollection<ServerViewModel> oldMasterServerList = _masterServerList;
                List<ServerViewModel> updatedServerVMs = new List<ServerViewModel>();
                // Favourites are stored as Fqdns separated by semicolons; empty segments, such as
                // one after a trailing semicolon, are dropped.
                string[] favorites = this.Resolve<IUiSettings>().Favorites.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);

                foreach (VpnServerInfo newServer in newServerList)
                {
                    // Matching uses VpnServerInfo.Matches, not reference or Fqdn equality.
                    ServerViewModel match =
                        oldMasterServerList.FirstOrDefault(s => s.ToServerInfo().Matches(newServer));
                    
                    if (match == null)
                    {
                        ServerViewModel newbie = new ServerViewModel(newServer)
                        {
                            IsSelected = newServer.Matches(CurrentlySelectedServer),
                            IsFavorite = favorites.Contains(newServer.Fqdn)
                        };
                        // These handlers are detached again in the removal loop below before the
                        // item is disposed.
                        newbie.ServerPingReceived += HandleServerPing;
                        newbie.PropertyChanged += HandleServerFavoriteChanged;
                        oldMasterServerList.Add(newbie);
                    }
                    else if(UpdateServer(match, newServer))
                    {
                        updatedServerVMs.Add(match);
                    }
                }

                // Changed items are re-added after the loop, not during it, and each
                // UpdateServerSortFor queues its own dispatcher call.
                foreach (ServerViewModel updatedServerVM in updatedServerVMs)
                {
                    UpdateServerSortFor(updatedServerVM);
                }

                // Index loop with i-- after RemoveAt so the item shifted into slot i is checked
                // too; removing index 2 of 5 moves the old index 3 into slot 2, which the next
                // pass examines.
                for (int i = 0; i < oldMasterServerList.Count; i++)
                {
                    ServerViewModel oldServer = oldMasterServerList[i];
                    if (!newServerList.Any(s => oldServer.ToServerInfo().Matches(s)))
                    {
                        oldMasterServerList.RemoveAt(i);
                        oldServer.ServerPingReceived -= HandleServerPing;
                        oldServer.PropertyChanged -= HandleServerFavoriteChanged;
                        oldServer.Dispose();
                        i--;
                    }
                }
            }));
        }

        /// <summary>
        /// Tags each server Fast, Medium, Slow or Unset from its absolute latency and its rank; the
        /// collection is read only when the dispatcher callback runs.
        /// </summary>
        private void UpdateLatencyTypeForAllServers(IEnumerable<ServerViewModel> servers)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                List<ServerViewModel> serversList = servers.ToList();
                if (servers == null || serversList.Count <= 0)
                {
                    return;
                }

                // Null latencies sort after every measured value here, so unmeasured servers take
                // no part in positional ranking; their tags are reset to Unset at the end.
                List<ServerViewModel> sortedByPingList =
                    serversList.OrderBy(s => s.Latency == null).ThenBy(s => s.Latency).ThenBy(s => s.FriendlyName).ToList();

                // Servers between 300 and 1000 ms are tagged by rank. With 11 measured servers
                // maxIndex is 10, halfway is 5.0 and ninety percent is 9.0, so indices 0 to 5 are
                // Fast, 6 to 9 are Medium and 10 is Slow.
                int maxIndex = sortedByPingList.Count(s => s.Latency != null) - 1;
                double halfWayPoint = maxIndex * .5;
                double ninetyPercentPoint = maxIndex * .9;

                // Only measured servers are visited, since null latencies sort after maxIndex. A
                // latency under 300 ms is tagged Fast and one over 1000 ms Slow before rank is
                // considered.
                for (int i = 0; i <= maxIndex; i++)
                {
                    ServerViewModel currentServer = sortedByPingList[i];


                    if (currentServer.Latency != null)
                    {
                        if (currentServer.Latency.Value.TotalMilliseconds < 300)
                        {
                            currentServer.LatencyType = LatencyType.Fast;
                            continue;
                        }

                        if (currentServer.Latency.Value.TotalMilliseconds > 1000)
                        {
                            currentServer.LatencyType = LatencyType.Slow;
                            continue;
                        }
                    }
                    // With one measured server maxIndex is 0 and both thresholds are 0.0, so an
                    // in-range latency is tagged Fast.
                    if (i <= halfWayPoint)
                    {
                        currentServer.LatencyType = LatencyType.Fast;
                    }
                    else if (i <= ninetyPercentPoint)
                    {
                        currentServer.LatencyType = LatencyType.Medium;
                    }
                    else if (i <= maxIndex)
                    {
                        currentServer.LatencyType = LatencyType.Slow;
                    }
                }

                // Servers with exactly equal latency all take the smallest LatencyType value among
                // them, so a tie split across a rank threshold is not tagged two ways. With 11
                // servers, equal pings at indices 5 and 6 get Fast and Medium from the rank pass
                // and then share whichever of the two has the smaller value. Null-latency servers
                // group together here but are reset below.
                foreach (ServerViewModel currentServer in sortedByPingList)
                {
                    List<ServerViewModel> siblingServers = sortedByPingList
                        .Where(s => s.Latency == currentServer.Latency).Select(s => s).ToList();

                    foreach (ServerViewModel sib in siblingServers)
                    {
                        if (sib.LatencyType > currentServer.LatencyType)
                        {
                            sib.LatencyType = currentServer.LatencyType;
                        }
                    }
                }

                // remove latency tags for unknown servers
                foreach (ServerViewModel unknownServer in sortedByPingList.Where(
                    s => s.Latency == null))
                {                    
                    unknownServer.LatencyType = LatencyType.Unset;
                }
            }));
        }

        /// <summary>
        /// Search view filter: matches a case-insensitive substring of Name under current-culture
        /// rules, so "york" matches "New York". A null or empty search rejects every item, leaving
        /// the view empty until text is typed.
        /// </summary>
        private bool FilterServerByNameSearch(object item)
        {
            string name = (item as ServerViewModel)?.Name;
            if (name == null)
            {
                return false;
            }

            string search = SearchString;
            if (string.IsNullOrEmpty(search))
            {
                return false;
            }

            return CultureInfo.CurrentCulture.CompareInfo.IndexOf(name, search, CompareOptions.IgnoreCase) >= 0;
        }
        /// <summary>
        /// Items that are not ServerViewModel count as non-favourite for IsFavoriteServer and are
        /// rejected by IsNotFavoriteServer.
        /// </summary>
        private bool IsFavoriteServer(object item) => (item as ServerViewModel)?.IsFavorite ?? false;
        private bool IsNotFavoriteServer(object item) => item is ServerViewModel && !IsFavoriteServer(item);

        /// <summary>
        /// Refresh re-runs FilterServerByNameSearch over all items and re-sorts them, on the UI
        /// thread.
        /// </summary>
        private void UpdateServersViewFilter()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new System.Action(() => { _masterFilteredServersView.Refresh(); }));
        }
    }
}
