/*
 * Reports download progress as a percentage for the update's target version.
 */
using System;

namespace CybeDex.Classes {
    public class UpdateDownloadProgressChangedEventArgs : EventArgs {

        public double PercentComplete { get; set; }

        public Version TargetVersion { get; set; }

    }
}
