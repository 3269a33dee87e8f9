/*
 * Exposes the native service calls through an interface so that callers resolve them from the
 * service locator. ServiceRepair uses IsInstalled to detect a missing service, and NativeMethods
 * implements each member.
 */
using System;
using System.Runtime.InteropServices;
using ServiceManager.Structs;

namespace ServiceManager.Interfaces
{
    public interface INativeMethods
    {
        void ChangeServiceConfiguration(SafeHandle hService, int serviceType, int startType, int errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password, string displayName);
        ServiceConfiguration GetServiceConfiguration(IServiceController controller);
        int GetLastW32Error();
        bool InPrviligedMode();
        bool IsInstalled(string name);
        void CallInstaller(params string[] args);
    }
}
