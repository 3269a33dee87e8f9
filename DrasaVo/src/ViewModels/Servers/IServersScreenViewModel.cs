/*
 * Contract for the servers screen: collection views of favorite servers and of servers ordered by
 * latency, name and region, plus search text, the expanded region, the sort choice and an update
 * flag; implementers are disposable.
 */
namespace DrasaVo.ViewModels.Servers
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using DrasaVo.Enums.Servers;

    public interface IServersScreenViewModel : IDisposable
    {
        ICollectionView FavoriteServers { get; set; }

        ICommand MenuButtonCommand { get; }

        string SearchString { get; set; }

        string ExpandedRegion { get; set; }

        bool IsUpdateAvailable { get; }

        ICollectionView LatencySortedServers { get; }

        ICollectionView NameSortedServers { get; }

        ICollectionView RegionSortedServers { get; }

        /// <summary>
        /// Sort can be set, while the three sorted views can only be read.
        /// </summary>
        ServerSort Sort { get; set; }
    }
}
