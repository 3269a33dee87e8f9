/*
 * Declares an overlay layer that shows and clears content, given either as a FrameworkElement or
 * as an Overlays value. It also reports whether anything is shown and lets callers await an
 * overlay's closing, with an optional timeout and cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ViewModelBase = Catel.MVVM.ViewModelBase;

namespace DrasaVo.Core.Interfaces
{
    public interface IOverlayLayer
    {
        bool IsSomethingShown { get; }
        Task Clear();
        Task<bool> Clear(FrameworkElement overlayContent);
        Task<bool> Clear(Overlays overlay);
        Task<bool> Show(FrameworkElement overlayContent);
        Task Show(Overlays overlay, object DataContext = null);
        Task WaitForClose(Overlays overlay, TimeSpan? timeout = null, CancellationToken token = default(CancellationToken));
    }
}
