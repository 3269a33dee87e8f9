using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using DrasaVo.Core.Interfaces;
using Tests.QuaveVia;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The overlay layer (in the program a WPF control of the window) as a test double, registered
    /// as IOverlayLayer until disposed: it records each Show and Clear of an overlay, hands the
    /// shown data context to the test, and closes an overlay when the test says so.
    /// IOverlayLayer's other two overloads name WPF's FrameworkElement, which
    /// <see cref="WpfTypesFramework"/> makes; the class that adds IOverlayLayer to this one is made
    /// at run time, so that no class of the tests names it (Mono would fail to lay it out if the
    /// tests' discovery read it before that type could be loaded).
    /// </summary>
    public class RecordingOverlayLayer : IDisposable
    {
        private static readonly Lazy<Type> Layer = new Lazy<Type>(() =>
        {
            var frameworkElement = WpfTypesFramework.PresentationFramework.Value.GetType("System.Windows.FrameworkElement");
            var type = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("OverlayLayer"), AssemblyBuilderAccess.Run).DefineDynamicModule("OverlayLayer")
                .DefineType("OverlayLayer", TypeAttributes.Public | TypeAttributes.Sealed, typeof(RecordingOverlayLayer), new[] { typeof(IOverlayLayer) });
            foreach (var name in new[] { "Show", "Clear" })
            {
                var method = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Final,
                    typeof(Task<bool>), new[] { frameworkElement });
                method.GetILGenerator().ThrowException(typeof(NotSupportedException));
            }
            type.DefineDefaultConstructor(MethodAttributes.Public);
            return type.CreateType();
        });

        private readonly ConcurrentDictionary<Overlays, TaskCompletionSource<object>> _shown = new ConcurrentDictionary<Overlays, TaskCompletionSource<object>>();
        private readonly ConcurrentDictionary<Overlays, TaskCompletionSource<bool>> _closed = new ConcurrentDictionary<Overlays, TaskCompletionSource<bool>>();
        private readonly ConcurrentDictionary<Overlays, TaskCompletionSource<bool>> _cleared = new ConcurrentDictionary<Overlays, TaskCompletionSource<bool>>();

        protected RecordingOverlayLayer()
        {
        }

        /// <summary>
        /// "Show X" and "Clear X", in the order called.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        public virtual bool IsSomethingShown => false;

        /// <summary>
        /// A new layer, registered as the window registers its own.
        /// </summary>
        internal static RecordingOverlayLayer Register()
        {
            var layer = (RecordingOverlayLayer)Activator.CreateInstance(Layer.Value);
            ServiceLocator.Default.RegisterInstance(typeof(IOverlayLayer), layer);
            return layer;
        }

        /// <summary>
        /// The data context of the first Show of <paramref name="overlay"/>.
        /// </summary>
        internal Task<object> Shown(Overlays overlay) => ServiceHost.Within(Source(_shown, overlay).Task, $"overlay {overlay}");

        /// <summary>
        /// Completes at the first Clear of <paramref name="overlay"/>.
        /// </summary>
        internal Task Cleared(Overlays overlay) => ServiceHost.Within(Source(_cleared, overlay).Task, $"clear of overlay {overlay}");

        /// <summary>
        /// Ends the waits for <paramref name="overlay"/> to close, as the user's answer does.
        /// </summary>
        public void Close(Overlays overlay) => Source(_closed, overlay).TrySetResult(true);

        public void Dispose() => ServiceLocator.Default.RemoveType<IOverlayLayer>();

        public virtual Task Show(Overlays overlay, object DataContext = null)
        {
            Record($"Show {overlay}");
            Source(_shown, overlay).TrySetResult(DataContext);
            return Task.CompletedTask;
        }

        public virtual Task<bool> Clear(Overlays overlay)
        {
            Record($"Clear {overlay}");
            Source(_cleared, overlay).TrySetResult(true);
            return Task.FromResult(true);
        }

        public virtual Task Clear() => throw new NotSupportedException();

        public virtual Task WaitForClose(Overlays overlay, TimeSpan? timeout = null, CancellationToken token = default(CancellationToken)) => Source(_closed, overlay).Task;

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
