/*
 * Reports whether an update download succeeded, where it was saved, and its target version.
 */
using System;

namespace CybeDex.Classes {
    public class UpdateDownloadCompletedEventArgs : EventArgs {

        public bool Success { get; set; }

        public string LocalPath { get; set; }

        public Version TargetVersion { get; set; }

    }
}
