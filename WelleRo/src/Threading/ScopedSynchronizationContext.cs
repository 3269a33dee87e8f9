using System;
using System.Threading;

namespace WelleRo.Threading
{
    /// <summary>
    /// A scoped SynchronizationContext can be used as a drop-in replacement
    /// for <see cref="System.Windows.Threading.Dispatcher.DisableProcessing"/>.
    /// </summary>
    public class ScopedSynchronizationContext : IDisposable
    {
        /// <summary>
        /// Must be disposed on the same thread that created it, because SetSynchronizationContext
        /// is per thread.
        /// </summary>
        private readonly SynchronizationContext _originalContext;

        public ScopedSynchronizationContext()
        {
            _originalContext = SynchronizationContext.Current;
            // With no context, awaits inside the scope resume on pool threads instead of queuing
            // to the dispatcher.
            SynchronizationContext.SetSynchronizationContext(syncContext: null);
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(_originalContext);
        }
    }
}
