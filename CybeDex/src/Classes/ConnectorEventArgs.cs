using System;

namespace CybeDex.Classes
{
    /// <summary>
    /// args for optimize mtu test
    /// </summary>
    public class GetOptimizedMtuCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// The optimized mtu
        /// </summary>
        public int OptimizedMtu { get; set; }
    }

    /// <summary>
    /// args for optimize mtu test
    /// </summary>
    public class GetOptimizedMtuErrorEventArgs : EventArgs
    {
    }
}
