/*
 * Presents the connect-on-unknown-Wi-Fi toggle and the available and trusted network lists,
 * mirroring the settings and Wi-Fi protection services. Two private observable collections back
 * the views. The available view hides every SSID that is in the trusted collection, so an SSID
 * changing trust has to be removed and re-added in the available collection before the view
 * re-filters it. Commands and add or remove messages change the trusted collection first and then
 * ask the service, rolling back only when the service reports failure and its own list disagrees.
 * Service change messages are dispatched and merged into the collections by UpdateList.
 */
using Catel.Collections;
using Catel.Data;
using Catel.MVVM;
using WelleRo.Utilities;
using Log;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using DrasaVo.Core.Services;
using DrasaVo.Enums.Layers;
using DrasaVo.Messages;
using DrasaVo.Messages.SettingsMessages;

namespace DrasaVo.ViewModels.Customize.WiFi
{
    public class PublicWiFiProtectionViewModel : CustomizeFeatureViewModel, IPublicWiFiProtectionViewModel
    {
        public static readonly PropertyData AddTrustedNetworkCommandProperty = RegisterProperty(nameof(AddTrustedNetworkCommand), typeof(ICommand), isModelBaseProperty: true);
        public static readonly PropertyData AvailableUntrustedNetworksProperty = RegisterProperty(nameof(AvailableUntrustedNetworks), typeof(ICollectionView), isModelBaseProperty: true);
        public static readonly PropertyData IsEnabledProperty = RegisterProperty(nameof(IsEnabled), typeof(bool), false, isModelBaseProperty: true);
        public static readonly PropertyData RemoveTrustedNetworkCommandProperty = RegisterProperty(nameof(RemoveTrustedNetworkCommand), typeof(ICommand), isModelBaseProperty: true);
        public static readonly PropertyData TrustedNetworksProperty = RegisterProperty(nameof(TrustedNetworks), typeof(ICollectionView), isModelBaseProperty: true);

        /// <summary>
        /// Every SSID the service reports as available, trusted ones included; hiding trusted ones
        /// is left to the view's filter.
        /// </summary>
        private readonly ObservableCollection<string> _availableNetworks;
        private readonly ObservableCollection<string> _trustedNetworks;

        public PublicWiFiProtectionViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
        {
            _availableNetworks = new ObservableCollection<string>();
            _trustedNetworks = new ObservableCollection<string>();
            
            AddTrustedNetworkCommand = new TaskCommand<string>(AddTrustedNetwork);
            RemoveTrustedNetworkCommand = new TaskCommand<string>(RemoveTrustedNetwork);
            // The filter reads _trustedNetworks each time it is evaluated, but it is only
            // evaluated for items the source collection adds. A change to _trustedNetworks alone
            // therefore leaves this view stale until RefreshAvailableNetwork re-adds the SSID.
            // CustomSort orders the view with the current culture regardless of where an item sits
            // in the source.
            AvailableUntrustedNetworks = new ListCollectionView(_availableNetworks)
            {
                CustomSort = StringComparer.CurrentCulture,
                Filter = obj => obj is string objString && !_trustedNetworks.Contains(objString)
            };
            TrustedNetworks = new ListCollectionView(_trustedNetworks);
            
            AddTrustedNetworkMessage.Register(this, HandleAddTrustedNetworkMessage);
            AvailableNetworksChangedMessage.Register(this, HandleAvailableUntrustedNetworksChangedMessage);
            ConnectOnUnknownWifiIsEnabledChangedMessage.Register(this, HandleIsEnabledMessage);
            RemoveTrustedNetworkMessage.Register(this, HandleRemoveTrustedNetworkMessage);
            TrustedNetworksChangedMessage.Register(this, HandleTrustedNetworksChanged);
            
            // Runs after all message registrations and fills the toggle and both collections from
            // the services.
            Resync();
        }

        protected override string ClassName { get; } = nameof(PublicWiFiProtectionViewModel);
        
        public ICommand AddTrustedNetworkCommand
        {
            get => GetValue<ICommand>(AddTrustedNetworkCommandProperty);
            set => SetValue(AddTrustedNetworkCommandProperty, value);
        }

        public ICollectionView AvailableUntrustedNetworks
        {
            get => GetValue<ICollectionView>(AvailableUntrustedNetworksProperty);
            set => SetValue(AvailableUntrustedNetworksProperty, value);
        }

        public bool IsEnabled
        {
            get => GetValue<bool>(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        public ICommand RemoveTrustedNetworkCommand
        {
            get => GetValue<ICommand>(RemoveTrustedNetworkCommandProperty);
            set => SetValue(RemoveTrustedNetworkCommandProperty, value);
        }

        public ICollectionView TrustedNetworks
        {
            get => GetValue<ICollectionView>(TrustedNetworksProperty);
            set => SetValue(TrustedNetworksProperty, value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AddTrustedNetworkMessage.Unregister(this, HandleAddTrustedNetworkMessage);
                AvailableNetworksChangedMessage.Unregister(this, HandleAvailableUntrustedNetworksChangedMessage);
                ConnectOnUnknownWifiIsEnabledChangedMessage.Unregister(this, HandleIsEnabledMessage);
                RemoveTrustedNetworkMessage.Unregister(this, HandleRemoveTrustedNetworkMessage);
                TrustedNetworksChangedMessage.Unregister(this, HandleTrustedNetworksChanged);
            }
            
            base.Dispose(disposing);
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            if (e.PropertyName == IsEnabledProperty.Name)
            {
                // A null or non-bool new value becomes false. The update is not awaited, and
                // Resync restores the stored flag if it throws.
                TryExecuteUpdateFunction(nameof(settings.ConnectOnUnknownWifiIsEnabled), settings.SetConnectOnUnknownWifiIsEnabled, Resync, e.NewValue as bool? ?? false, e.OldValue);
            }
        }
        
        /// <summary>
        /// The SSID is added locally and announced before the service is asked. The rollback needs
        /// both a failed call and an SSID missing from the service list. Example:
        /// TryAddTrustedNetwork returns false but the service already lists "Cafe", so "Cafe" stays
        /// trusted and no failure message is sent. Null or empty SSIDs are ignored.
        /// </summary>
        private async Task AddTrustedNetwork(string ssid)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                return;
            }
         
            var logger = this.ResolveOrDefault<ILogger>();
            _trustedNetworks.Add(ssid);
            RefreshAvailableNetwork(ssid);
            TrustedNetworkAddedMessage.SendWith(ssid);
            logger?.Log(AlertLevels.Info, $"Added `{ssid}` to trusted networks");
            var wifiProtection = this.Resolve<IPublicWiFiProtectionService>();
            if (!await wifiProtection.TryAddTrustedNetwork(ssid) && !wifiProtection.TrustedNetworks.Contains(ssid))
            {
                logger?.Log(AlertLevels.Info, $"Failed to actually add `{ssid}` to trusted networks");
                _trustedNetworks.Remove(ssid);
                RefreshAvailableNetwork(ssid);
                TrustedNetworkAddFailedMessage.SendWith(ssid);
            }
        }

        /// <summary>
        /// Mirrors AddTrustedNetwork: the SSID is removed and announced first. It is re-added and a
        /// failure message is sent only when the service call returns false and the service still
        /// lists the SSID. Removing an SSID that is not in the collection changes nothing locally.
        /// </summary>
        private async Task RemoveTrustedNetwork(string ssid)
        {
            var logger = this.ResolveOrDefault<ILogger>();
            _trustedNetworks.Remove(ssid);
            RefreshAvailableNetwork(ssid);
            TrustedNetworkRemovedMessage.SendWith(ssid);
            logger?.Log(AlertLevels.Info, $"Removed `{ssid}` from trusted networks");
            var wifiProtection = this.Resolve<IPublicWiFiProtectionService>();
            if (!await wifiProtection.TryRemoveTrustedNetwork(ssid) && wifiProtection.TrustedNetworks.Contains(ssid))
            {
                logger?.Log(AlertLevels.Warning, $"Failed to remove `{ssid}` from trusted networks");
                _trustedNetworks.Add(ssid);
                RefreshAvailableNetwork(ssid);
                TrustedNetworkRemoveFailedMessage.SendWith(ssid);
            }
        }
        
        private void HandleAddTrustedNetworkMessage(AddTrustedNetworkMessage msg)
        {
            if (msg is null)
            {
                return;
            }
            
            // The add task is discarded. Its local add and refresh finish before its first await
            // returns control, so the extra refresh after it re-filters the SSID again.
            Dispatch(() =>
            {
                _ = AddTrustedNetwork(msg.Data);
                RefreshAvailableNetwork(msg.Data);
            });
        }
        
        private void HandleAvailableUntrustedNetworksChangedMessage(AvailableNetworksChangedMessage msg)
        {
            Dispatch(() =>
            {
                UpdateList(_availableNetworks, this.ResolveOrDefault<IPublicWiFiProtectionService>().AvailableNetworks);
            });
        }
        
        private void HandleIsEnabledMessage(ConnectOnUnknownWifiIsEnabledChangedMessage msg)
        {
            Dispatch(() =>
            {
                IsEnabled = msg.Data;
            });
        }
        
        private void HandleRemoveTrustedNetworkMessage(RemoveTrustedNetworkMessage msg)
        {
            if (msg is null)
            {
                return;
            }
            
            Dispatch(() =>
            {
                _ = RemoveTrustedNetwork(msg.Data);
                RefreshAvailableNetwork(msg.Data);
            });
        }
        
        private void HandleTrustedNetworksChanged(TrustedNetworksChangedMessage msg)
        {
            Dispatch(() =>
            {
                // A missing service gives null, which UpdateList treats as empty, clearing the
                // trusted collection.
                UpdateList(_trustedNetworks, this.ResolveOrDefault<IPublicWiFiProtectionService>()?.TrustedNetworks);
                // Trust changes do not touch _availableNetworks, so every available SSID is
                // re-added to make the view re-run its filter.
                RefreshAllAvailbleNetworks();
            });
        }
        
        private void RefreshAllAvailbleNetworks()
        {
            // Iterates a snapshot because each refresh removes and re-adds items in the collection
            // being walked.
            foreach (var network in _availableNetworks.ToList())
            {
                if (_availableNetworks.Contains(network))
                {
                    RefreshAvailableNetwork(network);
                }
            }
        }
        
        private void RefreshAvailableNetwork(string ssid)
        {
            // Remove returns false for an SSID that is not available, so an unknown SSID is never
            // inserted. A present one moves to the end of the source, and the view's sort still
            // places it.
            if(_availableNetworks.Remove(ssid))
            {
                _availableNetworks.Add(ssid);
            }
        }
        
        private void Resync()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            IsEnabled = settings?.ConnectOnUnknownWifiIsEnabled ?? false;
            
            var wifiProtection = this.ResolveOrDefault<IPublicWiFiProtectionService>();
            // Both collections are merged before the full refresh, so the filter sees the final
            // trusted collection.
            UpdateList(_availableNetworks,  wifiProtection?.AvailableNetworks);
            UpdateList(_trustedNetworks, wifiProtection?.TrustedNetworks);
            RefreshAllAvailbleNetworks();
        }

        /// <summary>
        /// Merges instead of replacing, so unchanged items stay and only real differences raise
        /// change notifications. A null or empty update clears the collection. Example: outdated
        /// [A, B] with updated [B, C] first adds C to give [A, B, C], then removes A to give [B,
        /// C].
        /// </summary>
        private void UpdateList(ObservableCollection<string> outdatedList, IReadOnlyCollection<string> updatedList)
        {
            if (outdatedList is null)
            {
                throw new ArgumentNullException(nameof(outdatedList));
            }

            if (updatedList is null || updatedList.Count <= 0)
            {
                outdatedList.Clear();
                return;
            }

            // The Where clause is evaluated lazily while items are added, so a duplicate in
            // updatedList is added only once.
            updatedList
                .Where(n => !outdatedList.Contains(n))
                .ForEach(n => outdatedList.Add(n));

            outdatedList
                .Where(n => !updatedList.Contains(n))
                .ToList()
                .ForEach(n => outdatedList.Remove(n));
        }
    }
}
