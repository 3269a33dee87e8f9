using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DrasaVo.Core.Interfaces;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The overlay layer (in the program a WPF control of the window) as a test double: it records
    /// each Show and Clear of an overlay, hands the shown data context to the test, and closes an
    /// overlay when the test says so.
    /// </summary>
    internal sealed class RecordingOverlayLayer : IOverlayLayer
    {
        private readonly ConcurrentDictionary<Overlays, TaskCompletionSource<object>> _shown = new ConcurrentDictionary<Overlays, TaskCompletionSource<object>>();
        private readonly ConcurrentDictionary<Overlays, TaskCompletionSource<bool>> _closed = new ConcurrentDictionary<Overlays, TaskCompletionSource<bool>>();

        /// <summary>
        /// "Show X" and "Clear X", in the order called.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        public bool IsSomethingShown => false;

        /// <summary>
        /// The data context of the first Show of <paramref name="overlay"/>.
        /// </summary>
        public Task<object> Shown(Overlays overlay) => UiHost.Within(Source(_shown, overlay).Task, $"overlay {overlay}");

        /// <summary>
        /// Ends the waits for <paramref name="overlay"/> to close, as the user's answer does.
        /// </summary>
        public void Close(Overlays overlay) => Source(_closed, overlay).TrySetResult(true);

        public Task Show(Overlays overlay, object DataContext = null)
        {
            Record($"Show {overlay}");
            Source(_shown, overlay).TrySetResult(DataContext);
            return Task.CompletedTask;
        }

        public Task<bool> Clear(Overlays overlay)
        {
            Record($"Clear {overlay}");
            return Task.FromResult(true);
        }

        public Task Clear() => Task.CompletedTask;

        public Task WaitForClose(Overlays overlay, TimeSpan? timeout = null, CancellationToken token = default(CancellationToken)) => Source(_closed, overlay).Task;

        public Task<bool> Clear(FrameworkElement overlayContent) => throw new NotSupportedException();

        public Task<bool> Show(FrameworkElement overlayContent) => throw new NotSupportedException();

        private void Record(string call)
        {
            lock (Calls)
            {
                Calls.Add(call);
            }
        }

        private static TaskCompletionSource<T> Source<T>(ConcurrentDictionary<Overlays, TaskCompletionSource<T>> sources, Overlays overlay) =>
            sources.GetOrAdd(overlay, _ => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously));
    }
}
