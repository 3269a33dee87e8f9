/*
 * Event argument types for an application-list update: one carries the updated list, and the error
 * type carries nothing.
 */
using System;
using System.Collections.Generic;

namespace CybeDex.Classes
{
    public class UpdateAppsListFromFileSystemCompletedEventArgs
    {
        public List<ApplicationItem> UpdatedAppList { get; set; }
    }

    public class UpdateAppsListFromFileSystemErrorEventArgs : EventArgs
    {
    }
}
