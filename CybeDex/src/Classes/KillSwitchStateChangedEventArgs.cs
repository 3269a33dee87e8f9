using System;

namespace CybeDex.Classes {
    /// <summary>
    /// Raised when the Kill Switch turns on or off.
    /// </summary>
    public class KillSwitchStateChangedEventArgs : EventArgs {

        /// <summary>
        /// Determines if Kill Switch is in an active state.
        /// </summary>
        public bool IsActive { get; set; }

    }
}
