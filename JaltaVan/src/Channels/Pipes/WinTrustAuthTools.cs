/*
 * Checks whether a file's signature is accepted by calling the native WinVerifyTrust in
 * Wintrust.dll through platform invoke. IsTrusted rejects a null or empty name, then the private
 * overload builds a WINTRUST_FILE_INFO for the path and wraps it in a WINTRUST_DATA, which copies
 * the file info into its own unmanaged block. The action GUID and the data structure are marshaled
 * into HGlobal blocks held by UnmanagedPointer instances, and the native function is called with
 * no window handle. The using blocks release all of that memory once the call returns, and a zero
 * result counts as trusted.
 */
using System;
using System.Runtime.InteropServices;

namespace JaltaVan.Channels.Pipes
{
    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
    internal enum WinTrustMethod : uint
    {
        /// <summary>
        /// Values for WINTRUST_DATA.dwUnionChoice, which tells the native side which kind of
        /// subject pFile points to; only WTD_CHOICE_FILE is used here.
        /// </summary>
        WTD_CHOICE_BLOB = 3,
        WTD_CHOICE_CERT = 5,
        WTD_CHOICE_CATALOG = 2,
        WTD_CHOICE_FILE = 1,
        WTD_CHOICE_SIGNER = 4
    }

    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
    internal enum WinTrustProviderFlags : uint
    {
        /// <summary>
        /// Flags for WINTRUST_DATA.dwProvFlags; the WINTRUST_DATA constructor sets only
        /// WTD_CACHE_ONLY_URL_RETRIEVAL.
        /// </summary>
        WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000,
        WTD_DISABLE_MD2_MD4 = 0x00002000,
        WTD_HASH_ONLY_FLAG = 0x00000200,
        WTD_NO_IE4_CHAIN_FLAG = 0x00000002,
        WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080,
        WTD_REVOCATION_CHECK_CHAIN = 0x00000040,
        WTD_REVOCATION_CHECK_END_CERT = 0x00000020,
        WTD_REVOCATION_CHECK_NONE = 0x00000010
    }

    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
    internal enum WinTrustUIChoice : uint
    {
        /// <summary>
        /// Values for WINTRUST_DATA.dwUIChoice; WTD_UI_NONE is the value used, so the check runs
        /// without showing any dialog.
        /// </summary>
        WTD_UI_ALL = 1,
        WTD_UI_NOBAD = 3,
        WTD_UI_NOGOOD = 4,
        WTD_UI_NONE = 2
    }

    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
    internal enum WinTrustUnionChoice : uint
    {
        /// <summary>
        /// WTD_USE_ANY (0) is the only member assigned in this code, to
        /// WINTRUST_DATA.fdwRevocationChecks.
        /// </summary>
        WTD_USE_ANY = 0,
        WTD_USE_IE4_TRUST_FLAG = 0x00000001,
        WTD_NO_POLICY_USAGE_FLAG = 0x00000004,
        WTD_REVOCATION_CHECK_NONE = 0x00000010,
        WTD_REVOCATION_CHECK_END_CERT = 0x00000020
    }
    
    internal static class WinTrustAuthTools
    {
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);
        
        /// <summary>
        /// Returns the native status code unchanged. The GUID and the structure are copied into
        /// unmanaged memory because the extern declaration takes raw pointers.
        /// </summary>
        private static uint WinVerifyTrust(string fileName)
        {
            var guidAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 0;
            // fileInfo is created before data because the WINTRUST_DATA constructor copies it. The
            // using blocks dispose in reverse order, so data's copy is freed before fileInfo.
            using (var fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (var guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (var wintrustDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            using (var data = new WINTRUST_DATA(fileInfo))
            {
                // The implicit conversion operator on UnmanagedPointer yields the stored raw
                // address.
                var pGuid = (IntPtr)guidPtr;
                var pData = (IntPtr)wintrustDataPtr;
                
                Marshal.StructureToPtr(guidAction, pGuid, true);
                // fDeleteOld is false here because the freshly allocated block holds no earlier
                // structure to destroy.
                Marshal.StructureToPtr(data, pData, false);

                result = WinVerifyTrust(IntPtr.Zero, pGuid, pData);
            }

            return result;
        }

        /// <summary>
        /// A null or empty name returns false without any native call. Otherwise the result is true
        /// only when WinVerifyTrust returns exactly 0.
        /// </summary>
        public static bool IsTrusted(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            return (WinVerifyTrust(fileName) == 0);
        }
    }
    
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        /// <summary>
        /// Set to the marshaled size of the structure, so the native side can check which layout it
        /// received.
        /// </summary>
        public UInt32 cbStruct;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        /// <summary>
        /// Passing Guid.Empty leaves pgKnownSubject at zero; any other GUID gets its own HGlobal
        /// copy, which Dispose releases.
        /// </summary>
        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // The check skips freeing when no subject GUID was allocated, as happens for the
            // Guid.Empty subject passed by WinVerifyTrust(string).
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }
    }

    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA : IDisposable
    {
        /// <summary>
        /// Fields are kept in the native declaration order; sequential layout makes the marshaled
        /// bytes follow that order.
        /// </summary>
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public WinTrustUIChoice dwUIChoice;
        public WinTrustUnionChoice fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszURLReference;
        public WinTrustProviderFlags dwProvFlags;
        public uint dwUIContext;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = WinTrustUIChoice.WTD_UI_NONE;
            fdwRevocationChecks = WinTrustUnionChoice.WTD_USE_ANY;
            dwUnionChoice = (uint)WinTrustMethod.WTD_CHOICE_FILE;
            // pFile receives a marshaled copy of fileInfo, including a native copy of its path
            // string. Dispose destroys that copy, which releases the string, before freeing the
            // block.
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwProvFlags = WinTrustProviderFlags.WTD_CACHE_ONLY_URL_RETRIEVAL;
            dwStateAction = 0;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = null;
            dwUIContext = 0;
            disposedValue = false;
        }

        #region IDisposable Support
        /// <summary>
        /// Stops a second Dispose on the same struct value from freeing pFile again.
        /// </summary>
        private bool disposedValue; // To detect redundant calls

        void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFile);
                }
                
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// Owns one unmanaged block and frees it with the deallocator that matches the AllocMethod it
    /// was created with. The finalizer frees the block if Dispose was never called.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        IntPtr m_ptr;
        AllocMethod m_meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_ptr != IntPtr.Zero)
            {
                if (m_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }

                // Zeroing the pointer after freeing it makes any later Dispose or finalizer call
                // do nothing.
                m_ptr = IntPtr.Zero;
            }

            if (disposing)
            {
                // Once the memory has been freed explicitly, finalization is no longer needed.
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// After disposal this conversion returns IntPtr.Zero.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
    }
}
