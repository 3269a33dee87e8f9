/*
 * Shows and closes secondary screens by sending messages, and returns tasks that complete when a
 * dismissal message for the same screen instance arrives. Show and Close register a waiter for the
 * screen before sending their message, so a dismissal that arrives right away is still caught. The
 * dismissal handler signals every waiter whose screen matches. Each waiting task then removes its
 * own waiter. The waiter list is shared by these paths and guarded by locking on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Catel;
using WelleRo.Threading;
using DrasaVo.Core.Interfaces;
using DrasaVo.Messages.Layers;

namespace DrasaVo.ViewModels.Layers
{
    public class SecondaryLayerViewModel : FenlatecViewModel, ISecondaryLayer
    {
        private IList<Tuple<AsyncEventWaiter, IFenlatecViewModel>> _waiters;

        public SecondaryLayerViewModel()
        {
            _waiters = new List<Tuple<AsyncEventWaiter, IFenlatecViewModel>>();
            SecondaryScreenDismissedMessage.Register(this, HandleSecondaryScreenDismissedMessage);
        }

        public Task Close(FenlatecViewModel screen)
        {
            // WaitForDismissal runs synchronously up to its first await, so the waiter is already
            // registered when the dismiss message goes out. A null screen faults the returned task
            // with ArgumentNullException rather than throwing here.
            var task = WaitForDismissal(screen);

            DismissSecondaryScreenMessage.SendWith(screen);

            return task;
        }

        public Task Show(IFenlatecViewModel screen)
        {
            var task = WaitForDismissal(screen);

            DisplaySecondaryScreenMessage.SendWith(screen);

            return task;
        }

        public Task Show<TViewModel>() where TViewModel : IFenlatecViewModel
        {
            var viewModel = this.Resolve<TViewModel>();

            return Show(viewModel);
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
                // Unregistering only on the disposing path stops the messaging system from calling
                // into this instance after it is disposed.
                SecondaryScreenDismissedMessage.Unregister(this, HandleSecondaryScreenDismissedMessage);
            }
        }

        private void AddWaiter(AsyncEventWaiter waiter, IFenlatecViewModel viewModel)
        {
            lock (_waiters)
            {
                _waiters.Add(Tuple.Create(waiter, viewModel));
            }
        }

        private void HandleSecondaryScreenDismissedMessage(SecondaryScreenDismissedMessage msg)
        {
            lock (_waiters)
            {
                foreach (var waiter in _waiters)
                {
                    // The cast forces a reference comparison, so only the exact screen instance
                    // matches. If several waiters wait on one screen, all of them are signalled.
                    if ((object)waiter?.Item2 == msg?.Data)
                    {
                        waiter?.Item1?.Signal();
                    }
                }
            }
        }

        private void RemoveWaiter(AsyncEventWaiter waiter)
        {
            lock (_waiters)
            {
                Tuple<AsyncEventWaiter, IFenlatecViewModel> match = null;
                // Each waiter is a fresh instance, so at most one entry matches.
                foreach (var w in _waiters)
                {
                    if (waiter == w?.Item1)
                    {
                        match = w;
                    }
                }

                if (match == null)
                {
                    return;
                }

                _waiters.Remove(match);
            }
        }

        private async Task WaitForDismissal(IFenlatecViewModel screen)
        {
            if (screen == null)
            {
                throw new ArgumentNullException(nameof(screen));
            }

            // There is an infinite timeout and no cancellation, so the task completes only after a
            // matching dismissal. The TimeoutException is thrown only if WaitAsync reports no
            // signal.
            var signalTimeout = System.Threading.Timeout.InfiniteTimeSpan;
            var cancellationToken = System.Threading.CancellationToken.None;
            var waiter = new AsyncEventWaiter();

            try
            {
                AddWaiter(waiter, screen);
                var didSignal = await waiter.WaitAsync(signalTimeout, cancellationToken).ConfigureAwait(false);

                if (!didSignal)
                {
                    throw new TimeoutException();
                }
            }
            finally
            {
                // Runs whether the wait succeeds or throws, so finished waiters never stay in the
                // list.
                RemoveWaiter(waiter);
            }
        }
    }
}
