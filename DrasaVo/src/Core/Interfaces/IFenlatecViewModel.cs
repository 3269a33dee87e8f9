using System;

namespace DrasaVo.Core.Interfaces
{
    /// <summary>
    /// A screen model that the layers show.
    /// </summary>
    public interface IFenlatecViewModel : IDisposable
    {
    }
}
