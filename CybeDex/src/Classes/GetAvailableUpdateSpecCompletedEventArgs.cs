/*
 * Carries the release spec produced when an available-update lookup completes.
 */
using System;
using WelleRo.TeltaLix;

namespace CybeDex.Classes {
    public class GetAvailableUpdateSpecCompletedEventArgs : EventArgs {

        public ReleaseSpec ReleaseSpec { get; set; }

    }
}
