/*
 * Builds a native destination filter from a managed action, weight, IPv4 address, mask and port,
 * and frees it again on dispose. Each constructor turns the addresses into host-order integers,
 * allocates a raw native block, and has Module1.CreateDestinationFilter fill it. The resulting
 * pointer is kept in the base field _pCWFPFilter. Dispose(true) runs DestructorFunction and then
 * the base dispose, while Dispose(false) reaches only the base.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

using System.Security;


namespace LanneDex
{
    public class WFPDestinationFilter : WFPFilter
    {
        /// <summary>
        /// These three values are read only while a constructor builds the native filter; the
        /// properties below change only these fields afterwards.
        /// </summary>
        private IPAddress _destinationAddress;
        private IPAddress _destinationMask;
        private int _destinationPort;
        
        [MarshalAs(UnmanagedType.U1)]
        private bool bAppLayer;

        /// <summary>
        /// Freed with Marshal.FreeHGlobal in DestructorFunction; it is set only through
        /// pSourceInterfaceName, and a zero value makes that call do nothing.
        /// </summary>
        private IntPtr _sourceInterfaceName;

        /// <summary>
        /// Builds the filter for the layer GUID given by the caller; the other constructor passes
        /// inbound and application-layer flags instead.
        /// </summary>
        public WFPDestinationFilter(FilterAction action, uint weight, IPAddress destinationIPAddress, IPAddress destinationNetmaskIPAddress, int destinationPort, _GUID layer)
        {
            // Stays false if any step throws, so the outer finally can release base resources
            // before the exception leaves.
            bool constructed = false;
            try
            {
                base.Action = action;
                base.Weight = weight;
                _destinationAddress = destinationIPAddress;
                _destinationMask = destinationNetmaskIPAddress;
                _destinationPort = destinationPort;

                // Allow maps to 4098 and every other action maps to 4097.
                var useAction = base.Action == FilterAction.Allow ? 4098 : 4097;
                uint ipAddress = 0;
                if (_destinationAddress != null)
                    ipAddress = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_destinationAddress.GetAddressBytes(), 0));
                uint ipMask = 0;
                if (_destinationMask != null)
                    ipMask = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_destinationMask.GetAddressBytes(), 0));

                unsafe
                {
                    NativeLanneDex.CWFPDestinationFilter* filter;
                    // Allocates 896 raw bytes, then zeroes the two ints at offsets 888 and 892
                    // before CreateDestinationFilter is handed the block.
                    NativeLanneDex.CWFPDestinationFilter* block = (NativeLanneDex.CWFPDestinationFilter*)Module1.@new(896U);
                    bool nativeConstructed = false;
                    try
                    {
                        if (block != null)
                        {
                            *(int*)((byte*)block + 888) = 0;
                            *(int*)((byte*)block + 892) = 0;
                            // Weight is cast to a byte, so 300 becomes 44, and the port to a
                            // short, so 65535 keeps its bit pattern as -1.
                            filter = Module1.CreateDestinationFilter(block, (uint)useAction, (byte)base.Weight, ipAddress, ipMask, (short)_destinationPort, layer);
                            nativeConstructed = true;
                        }
                        else
                        {
                            // If allocation returns null, no native filter exists and _pCWFPFilter
                            // ends up null, yet construction still counts as done.
                            filter = null;
                            nativeConstructed = true;
                        }
                    }
                    finally
                    {
                        // nativeConstructed stays false only when CreateDestinationFilter throws; the raw
                        // block is then freed here and the exception continues.
                        if (!nativeConstructed)
                            Module1.delete(block);
                    }
                    // The filter is stored under the base pointer type, which DestructorFunction
                    // later releases.
                    this._pCWFPFilter = (NativeLanneDex.CWFPFilter*)filter;
                    constructed = true;
                }
            }
            finally
            {
                // This calls the base Dispose directly, not this class's override, so
                // DestructorFunction does not run on a failed construction.
                if (!constructed)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Stores FilterInbound and bAppLayer first, because the native call reads them back
        /// through those members.
        /// </summary>
        public WFPDestinationFilter(FilterAction action, uint weight, IPAddress destinationIPAddress, IPAddress destinationNetmaskIPAddress, int destinationPort, [MarshalAs(UnmanagedType.U1)] bool filterInbound, [MarshalAs(UnmanagedType.U1)] bool applicationLayer)
        {
            bool constructed = false;
            try
            {
                base.Action = action;
                base.Weight = weight;
                _destinationAddress = destinationIPAddress;
                _destinationMask = destinationNetmaskIPAddress;
                _destinationPort = destinationPort;
                FilterInbound = filterInbound;
                bAppLayer = applicationLayer;

                int useAction = base.Action == FilterAction.Allow ? 4098 : 4097;
                uint ipAddress = 0;
                if (_destinationAddress != null)
                    ipAddress = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_destinationAddress.GetAddressBytes(), 0));
                uint ipMask = 0;
                if (_destinationMask != null)
                    ipMask = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(_destinationMask.GetAddressBytes(), 0));

                unsafe
                {
                    NativeLanneDex.CWFPDestinationFilter* filter;
                    NativeLanneDex.CWFPDestinationFilter* block = (NativeLanneDex.CWFPDestinationFilter*)Module1.@new(896U);
                    bool nativeConstructed = false;
                    try
                    {
                        if (block != null)
                        {
                            *(int*)((byte*)block + 888) = 0;
                            *(int*)((byte*)block + 892) = 0;
                            // Both flags cross as 1 or 0 instead of bool.
                            filter = Module1.CreateDestinationFilter(block, (uint)useAction, (byte)base.Weight, ipAddress, ipMask, (short)_destinationPort, FilterInbound ? 1 : 0, bAppLayer ? 1 : 0);
                            nativeConstructed = true;
                        }
                        else
                        {
                            filter = null;
                            nativeConstructed = true;
                        }
                    }
                    finally
                    {
                        if (!nativeConstructed)
                            Module1.delete(block);
                    }
                    this._pCWFPFilter = (NativeLanneDex.CWFPFilter*)filter;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Releases the interface-name buffer first and then the native filter, if one was created.
        /// </summary>
        private unsafe void DestructorFunction()
        {
            Marshal.FreeHGlobal(pSourceInterfaceName);
            NativeLanneDex.CWFPFilter* pCWFPFilter = this._pCWFPFilter;
            if (pCWFPFilter != null)
            {
                try
                {
                    // Module1.delete sits in a finally, so the block is freed even when fb throws.
                    Module1.fb(pCWFPFilter);
                }
                finally
                {
                    Module1.delete(pCWFPFilter);
                }
            }
            // Clearing the pointer makes a second disposing call skip fb and delete.
            this._pCWFPFilter = null;
        }

        /// <summary>
        /// Has no body, so the non-disposing path does nothing here before the base dispose runs.
        /// </summary>
        private void PostDestructorFunction()
        {
        }

        public IPAddress DestinationIPAddress
        {
            get
            {
                return this._destinationAddress;
            }
            set
            {
                // Only the field changes; the native filter built in a constructor keeps its old
                // address.
                this._destinationAddress = value;
            }
        }

        public IPAddress DestinationNetmaskIPAddress
        {
            get
            {
                return this._destinationMask;
            }
            set
            {
                this._destinationMask = value;
            }
        }

        public int DestinationPort
        {
            get
            {
                return this._destinationPort;
            }
            set
            {
                this._destinationPort = value;
            }
        }

        /// <summary>
        /// Determines whether this destination filter is for the application layer
        /// </summary>
        public bool ApplicationLayer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.bAppLayer;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.bAppLayer = value;
            }
        }

        /// <summary>
        /// Whatever pointer is stored here is released by DestructorFunction with FreeHGlobal, so
        /// it must come from AllocHGlobal or be zero.
        /// </summary>
        protected IntPtr pSourceInterfaceName
        {
            get
            {
                return this._sourceInterfaceName;
            }
            set
            {
                this._sourceInterfaceName = value;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected override unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the disposing path frees native memory, and base.Dispose(true) runs even if
            // DestructorFunction throws.
            if (disposing)
            {
                try
                {
                    DestructorFunction();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    PostDestructorFunction();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
