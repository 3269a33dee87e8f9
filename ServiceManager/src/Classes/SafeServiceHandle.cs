/*
 * Owns a service-control handle and closes it through advapi32's CloseServiceHandle when the
 * SafeHandle is released.
 */
using System;
using System.Runtime.InteropServices;

namespace ServiceManager.Classes
{
    public class SafeServiceHandle : SafeHandle
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hService);

        public SafeServiceHandle(IntPtr handle) : base(IntPtr.Zero, true)
        {
            SetHandle(handle);
        }

        public override bool IsInvalid
        {
            get
            {
                // Zero and -1 both count as invalid, so ReleaseHandle is skipped for either value.
                return DangerousGetHandle() == IntPtr.Zero || DangerousGetHandle() == new IntPtr(-1);
            }
        }

        protected override bool ReleaseHandle()
        {
            return CloseServiceHandle(handle);
        }
    }
}
