/*
 * Declares a void file-system scan for applications whose outcome arrives only through the
 * completed or error event, and a merge of a found list into the saved one.
 */
using CybeDex;
using CybeDex.Classes;
using System;
using System.Collections.Generic;

namespace QuaveVia.Interfaces
{
    public interface IPerAppListManager
    {
        event EventHandler<UpdateAppsListFromFileSystemCompletedEventArgs> UpdateAppsListFromFileSystemCompleted;
        event EventHandler<UpdateAppsListFromFileSystemErrorEventArgs> UpdateAppsListFromFileSystemError;
        void UpdateAppsListFromFileSystem();
        void CombineFoundListWithSavedList(List<ApplicationItem> appsList);
    }
}
