/*
 * Holds a service configuration as a marshalable struct; its default sequential layout makes the
 * field order match the unmanaged layout.
 */
namespace ServiceManager.Structs
{
    using System.Runtime.InteropServices;

    public struct ServiceConfiguration
    {
        public int ServiceType;
        public int StartType;
        public int ErrorControl;
        /// <summary>
        /// Strings marshal as pointers to platform-default character strings.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string BinaryPathName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string LoadOrderGroup;
        public int TagID;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string Dependencies;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string StartName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string DisplayName;
    }
}
