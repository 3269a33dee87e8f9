/*
 * Exposes the selected TAP adapter type; implementers must also be disposable.
 */
namespace DrasaVo.ViewModels.Customize.TapAdapter
{
    using System;
    using CybeDex.Enums;

    public interface ITapAdapterViewModel : IDisposable
    {
        TapAdapterType SelectedTapAdapter { get;}
    }
}
