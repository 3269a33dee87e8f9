/*
 * Holds the state of a modal for choosing a server sort order; it starts at Alphabetical and not
 * canceled. Each instance creates its own TaskCompletionSource of nullable ServerSort, which
 * TryCancel moves to the canceled state.
 */
using System.Threading.Tasks;
using Catel.Data;
using DrasaVo.Enums.Servers;

namespace DrasaVo.ViewModels.Servers
{
    public class SortServersModalViewModel : FenlatecViewModel
    {
        private readonly TaskCompletionSource<ServerSort?> _tcs;

        public SortServersModalViewModel()
        {
            _tcs = new TaskCompletionSource<ServerSort?>();
            Canceled = false;
            Sort = ServerSort.Alphabetical;
        }

        public static readonly PropertyData CanceledProperty = RegisterProperty("Canceled", typeof(bool), null, null, true, true);

        public static readonly PropertyData SortProperty = RegisterProperty("Sort", typeof(ServerSort), null, null, false, false);

        public bool Canceled
        {
            get { return GetValue<bool>(CanceledProperty); }
            set { SetValue(CanceledProperty, value); }
        }

        public ServerSort Sort
        {
            get { return GetValue<ServerSort>(SortProperty); }
            set { SetValue(SortProperty, value); }
        }

        /// <summary>
        /// Returns false if the completion source has already finished, so any call after the first
        /// has no effect.
        /// </summary>
        public bool TryCancel()
        {
            return _tcs.TrySetCanceled();
        }

        private void Cancel()
        {
            TryCancel();
        }
    }
}
