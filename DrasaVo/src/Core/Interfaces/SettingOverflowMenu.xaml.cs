/*
 * Declares an overflow menu that can be opened and closed.
 */
using DrasaVo.Core.Interfaces;

using ViewModelBase = Catel.MVVM.ViewModelBase;

#nullable enable

namespace DrasaVo.Core.Interfaces
{
    public interface IOverflow
    {
        void Close();
        void Open();
    }
}
