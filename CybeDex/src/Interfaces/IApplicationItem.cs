using System.Collections.Generic;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// An application with the executables it runs and how its traffic treats the tunnel.
    /// </summary>
    public interface IApplicationItem
    {
        string ApplicationName { get; set; }
        List<string> ApplicationExecutablePathList { get; set; }
        PerAppBehavior ConnectionBehavior { get; set; }
    }
}
