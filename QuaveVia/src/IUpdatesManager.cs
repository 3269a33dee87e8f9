using System;
using CybeDex;

namespace QuaveVia
{
    /// <summary>
    /// Checks the backend for a newer release and tells when one is there.
    /// </summary>
    public interface IUpdatesManager
    {
        event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        /// <summary>
        /// The latest update found, or null while none is known.
        /// </summary>
        UpdateAvailableEventArgs UpdateAvailableInfo { get; }

        void Check();
    }
}
