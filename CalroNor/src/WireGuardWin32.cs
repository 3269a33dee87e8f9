/*
 * Declares the advapi32 service control manager entry points, with just the constants and
 * structures that install, start, stop and delete the tunnel service. Handles come back as IntPtr:
 * OpenSCManager gives the manager handle that OpenService and CreateService take, and each handle
 * from those three calls is released with CloseServiceHandle. The boolean calls return false on
 * failure and leave the reason for Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace CalroNor
{
    /// <summary>
    /// The advapi32 service control manager calls that install, start, stop and delete the tunnel
    /// service. Every call sets the last Win32 error for Marshal.GetLastWin32Error.
    /// </summary>
    public static class WireGuardWin32
    {
        /// <summary>
        /// These flag enums name only the access rights used here; the numbers are the Win32
        /// values, so any other right has to be passed as a cast or combined value.
        /// </summary>
        [Flags]
        public enum ScmAccessRights : uint
        {
            AllAccess = 0xF003F
        }

        [Flags]
        public enum ServiceAccessRights : uint
        {
            QueryStatus = 0x0004,
            AllAccess = 0xF01FF
        }

        public enum ServiceType : uint
        {
            Win32OwnProcess = 0x10
        }

        public enum ServiceStartType : uint
        {
            Demand = 3
        }

        public enum ServiceError : uint
        {
            Normal = 1
        }

        public enum ServiceConfigType : uint
        {
            Description = 1,
            /// <summary>
            /// The info level tells ChangeServiceConfig2 how to read its pointer, so Description
            /// must go with the ServiceDescription overload and SidInfo with the ServiceSidType
            /// one.
            /// </summary>
            SidInfo = 5
        }

        /// <summary>
        /// The single DWORD of SERVICE_SID_INFO, passed by reference in its place.
        /// </summary>
        public enum ServiceSidType : uint
        {
            Unrestricted = 1
        }

        public enum ServiceControl : uint
        {
            Stop = 1
        }

        /// <summary>
        /// SERVICE_STATUS.dwCurrentState; NotFound and Unknown are this code's own answers for a
        /// missing service and a failed query.
        /// </summary>
        public enum ServiceState
        {
            Unknown = -1,
            NotFound = 0,
            /// <summary>
            /// Other states the service reports, such as the pending ones, still arrive as unnamed
            /// values of this enum, because a C# enum holds any int.
            /// </summary>
            Stopped = 1,
            Running = 4
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServiceDescription
        {
            /// <summary>
            /// Marshals as a pointer to a UTF-16 copy of the text, matching the single pointer
            /// field of SERVICE_DESCRIPTION; a null string passes a null pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDescription;
        }

        /// <summary>
        /// SERVICE_STATUS as a class, so the calls fill the caller's instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ServiceStatus
        {
            /// <summary>
            /// The seven fields mirror SERVICE_STATUS in order and size, and ServiceState is
            /// int-backed, so dwCurrentState keeps that layout; reordering or retyping a field
            /// misreads every field after it.
            /// </summary>
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess);

        /// <summary>
        /// Returns IntPtr.Zero on failure; each string parameter marshals as UTF-16 for
        /// CreateServiceW, with null passed as a null pointer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            ServiceAccessRights dwDesiredAccess, ServiceType dwServiceType, ServiceStartType dwStartType,
            ServiceError dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
            string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfigType dwInfoLevel, ref ServiceSidType lpInfo);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfigType dwInfoLevel, ref ServiceDescription lpInfo);

        /// <summary>
        /// dwNumServiceArgs is the number of entries the function reads from lpServiceArgVectors.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        /// <summary>
        /// [In, Out] copies the status the call writes back into the caller's instance.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ControlService(IntPtr hService, ServiceControl dwControl, [In, Out] ServiceStatus lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryServiceStatus(IntPtr hService, [In, Out] ServiceStatus lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);
    }
}
