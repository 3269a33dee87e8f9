using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CalroNor
{
    /// <summary>
    /// The calls of wireguard.dll (the WireGuardNT driver library) that reach a tunnel's adapter.
    /// </summary>
    public static class WireGuardDriver
    {
        [DllImport(WireGuardConstants.WireGuardLibraryName, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr WireGuardOpenAdapter(string name);

        [DllImport(WireGuardConstants.WireGuardLibraryName)]
        static extern void WireGuardCloseAdapter(IntPtr adapter);

        /// <summary>
        /// An open handle to the adapter the tunnel service created under the tunnel's name.
        /// </summary>
        public class Adapter : IDisposable
        {
            public IntPtr Handle { get; private set; }

            /// <exception cref="Win32Exception">No adapter of that name exists.</exception>
            public Adapter(string name)
            {
                Handle = WireGuardOpenAdapter(name);
                if (Handle == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
            }

            public void Dispose()
            {
                if (Handle != IntPtr.Zero)
                {
                    WireGuardCloseAdapter(Handle);
                    Handle = IntPtr.Zero;
                }
            }
        }
    }
}
