/*
 * Managed wrappers over native WFP filter and manager objects. Each filter class keeps its rule
 * settings as plain properties, plus a pointer to a native CWFPFilter and, for most kinds, HGlobal
 * buffers such as an interface name or application path. Disposal runs from the most derived class
 * downward. The subclass Cleanup frees its buffers, destroys and deletes the native filter and
 * nulls the pointer; base.Dispose(true) then finds nothing left. WFPManager passes batches of
 * filters to AddFilter and RemoveFilter and reads names and GUIDs straight out of the native
 * CWFPManager at fixed byte offsets. On disposal it removes each tracked filter and uninstalls the
 * engine before destroying the native manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using NativeLanneDex;

namespace LanneDex
{
    #region Filter definitions

    /// <summary>
    /// Base class for all CPP WFP filter wrappers
    /// </summary>
    public class WFPFilter : IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Action applied when the filter matches. The constructor starts it at Deny, so a filter
        /// built without setting Action is a Deny filter.
        /// </summary>
        private FilterAction _weAction;
        /// <summary>
        /// Filter weight, kept as given. The constructor starts it at 0x08, which is 8 in decimal.
        /// </summary>
        private uint _weWeight;
        /// <summary>
        /// Direction flag. It is false by default, so a new filter is not marked inbound until
        /// FilterInbound is set to true.
        /// </summary>
        private bool _bIsInbound = false;

        #endregion

        #region Members Variables (COM)

        /// <summary>
        /// Native filter owned by this wrapper. Each Cleanup that finds it non-null destroys and
        /// deletes it and then sets it to null, so null means no native filter is left to free. It
        /// is protected so subclass Cleanup methods can release it themselves.
        /// </summary>
        unsafe protected CWFPFilter* _pCWFPFilter;

        #endregion

        /// <summary>
        /// Subclasses declare no constructors, so every filter kind starts with these defaults:
        /// action Deny and weight 8.
        /// </summary>
        public WFPFilter()
        {
            _weAction = FilterAction.Deny;
            _weWeight = 0x08;
        }

        #region Properties

        public FilterAction Action
        {
            get { return _weAction; }
            set { _weAction = value; }
        }

        public uint Weight
        {
            get { return _weWeight; }
            set { _weWeight = value; }
        }

        public bool FilterInbound
        {
            // U1 marshals the bool as a single byte instead of the default four-byte Win32 BOOL.
            // The setter below uses the same one-byte form.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _bIsInbound;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                _bIsInbound = value;
            }
        }

        /// <summary>
        /// Pointer to the native CWFPFilter object
        /// </summary>
        unsafe public CWFPFilter* WFPFilterWrapperPointer
        {
            get
            {
                return _pCWFPFilter;
            }
        }

        #endregion

        #region Inherited Methods

        /// <summary>
        /// Only the disposing branch releases anything. The other branch calls FinalCleanup, which
        /// is empty, so native memory is freed only through the public Dispose().
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
            else
            {
                this.FinalCleanup();
            }
        }

        /// <summary>
        /// The field is copied into a local before use. DestroyFilter runs on the pointer before
        /// delete releases its memory, and the field is nulled afterwards so a later Cleanup finds
        /// nothing to free.
        /// </summary>
        unsafe private void Cleanup()
        {
            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {
        }

        /// <summary>
        /// Public entry point. It runs the disposing path first and only then tells the garbage
        /// collector not to finalize this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true/*disposing*/);

            //
            // Stop Finalization process. Life of this class instance is over
            //
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Filter that carries a source port and an application path. On top of the base native filter
    /// it owns two HGlobal buffers, one for the interface name and one for the application path.
    /// </summary>
    public class WFPApplicationAndPortFilter : WFPFilter
    {
        #region Member Variables

        int _iSourcePort;
        string _szApplicationPath;

        #endregion

        #region Member variables (COM)

        /// <summary>
        /// Unmanaged buffers released by Cleanup through Marshal.FreeHGlobal. FreeHGlobal does
        /// nothing for IntPtr.Zero, so a buffer that was never allocated is simply skipped.
        /// </summary>
        private IntPtr _pSourceInterfaceName;
        private IntPtr _pApplicationPath;

        /// <summary>
        /// Whatever pointer is stored through this accessor is later passed to FreeHGlobal. Only
        /// memory from AllocHGlobal or its relatives belongs here.
        /// </summary>
        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        protected IntPtr pApplicationPath
        {
            get { return _pApplicationPath; }
            set { _pApplicationPath = value; }
        }

        #endregion

        #region Inherited Methods

        /// <summary>
        /// This class's resources are released first, and the finally makes base.Dispose run even
        /// if Cleanup throws. Cleanup has already nulled _pCWFPFilter, so the base Cleanup then has
        /// no native filter left to destroy.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                   this.FinalCleanup();
                }
                finally
                {
                   base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Frees both HGlobal buffers, then destroys and deletes the native filter and nulls its
        /// pointer, the same way the base Cleanup does.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pSourceInterfaceName);
            Marshal.FreeHGlobal(this._pApplicationPath);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion

        #region Properties

        public int SourcePort
        {
            get { return _iSourcePort; }
            set { _iSourcePort = value; }
        }

        public string ApplicationPath
        {
            get { return _szApplicationPath; }
            set { _szApplicationPath = value; }
        }

        #endregion
    }

    /// <summary>
    /// DHCPv6 variant. Besides the native filter, its only unmanaged resource is the interface-name
    /// buffer.
    /// </summary>
    public class WFPDHCPv6Filter : WFPFilter
    {
        #region Member variables (COM)

        private IntPtr _pSourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        #endregion

        #region Inherited Methods

        /// <summary>
        /// Same chaining as the other filter kinds. The local Cleanup runs first, and the finally
        /// still hands over to the base.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Frees the interface-name buffer, then releases the native filter and nulls the pointer
        /// so base.Dispose(true) skips it.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pSourceInterfaceName);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion
    }

    /// <summary>
    /// Filter that carries only an application path. Its buffer accessor is private, so only this
    /// class can store a pointer that Cleanup later frees.
    /// </summary>
    public class WFPApplicationFilter : WFPFilter
    {
        #region Member Variables

        string _szApplicationPath;

        #endregion

        #region Member variables (COM)

        private IntPtr _pApplicationPath;

        private IntPtr pApplicationPath
        {
            get { return _pApplicationPath; }
            set { _pApplicationPath = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Releases the application-path buffer before the native filter, the same order as the
        /// other subclasses use.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pApplicationPath);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// A managed string kept on the wrapper. It is separate from _pApplicationPath, which
        /// Cleanup frees.
        /// </summary>
        public string ApplicationPath
        {
            get { return _szApplicationPath; }
            set { _szApplicationPath = value; }
        }

        #endregion
    }

    /// <summary>
    /// Catch-all filter with no settings of its own beyond Action, Weight and FilterInbound from
    /// the base class.
    /// </summary>
    public class WFPCatchAllFilter : WFPFilter
    {
        #region Member variables (COM)

        private IntPtr _pApplicationPath;

        private IntPtr pApplicationPath
        {
            get { return _pApplicationPath; }
            set { _pApplicationPath = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Releases the native filter only. Nothing is passed to FreeHGlobal here.
        /// </summary>
        unsafe private void Cleanup()
        {
            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion
    }

    /// <summary>
    /// Destination filter described by an IPv4-style address and netmask plus a port. Nothing in
    /// this class checks the address family of the values stored.
    /// </summary>
    public class WFPIPv4DestinationFilter : WFPFilter
    {
        #region Member Variables

        /// <summary>
        /// Both start as null because no constructor sets them. They stay null until the properties
        /// are assigned.
        /// </summary>
        IPAddress _ipDestinationAddress;
        IPAddress _ipDestinationNetmask;
        int _iDestinationPort;
        /// <summary>
        /// Flag exposed through ApplicationLayer. Like FilterInbound, its accessors marshal it as a
        /// single byte.
        /// </summary>
        bool _bApplicationLayer;

        #endregion

        #region Member variables (COM)

        /// <summary>
        /// Interface-name buffer, passed to FreeHGlobal by Cleanup.
        /// </summary>
        private IntPtr _pSourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Frees the interface-name buffer, then destroys and deletes the native filter and nulls
        /// the pointer before the base class runs.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pSourceInterfaceName);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion

        #region Properties

        public IPAddress DestinationIPAddress
        {
            get { return _ipDestinationAddress; }
            set { _ipDestinationAddress = value; }
        }

        public IPAddress DestinationNetmaskIPAddress
        {
            get { return _ipDestinationNetmask; }
            set { _ipDestinationNetmask = value; }
        }

        public int DestinationPort
        {
            get { return _iDestinationPort; }
            set { _iDestinationPort = value; }
        }

        public bool ApplicationLayer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _bApplicationLayer;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                _bApplicationLayer = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// DHCP variant. Like the DHCPv6 one, it owns only an interface-name buffer besides the native
    /// filter.
    /// </summary>
    public class WFPDHCPFilter : WFPFilter
    {
        #region Member variables (COM)

        private IntPtr _pSourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Same release order as the other interface-name filters: first the buffer, then the
        /// native filter.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pSourceInterfaceName);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion
    }

    public partial class WFPIPv6DestinationFilter : WFPFilter
    {
        #region Member Variables

        /// <summary>
        /// The IPv6 form gives the destination as an address plus a prefix length rather than a
        /// netmask.
        /// </summary>
        IPAddress _ipDestinationAddress;
        /// <summary>
        /// Prefix length held in a byte. It can take values from 0 to 255, although an IPv6 prefix
        /// can be at most 128 bits.
        /// </summary>
        byte _byDestinationPrefixLength;
        int _iDestinationPort;
        bool _bApplicationLayer;

        #endregion

        #region Member variables (COM)

        private IntPtr _pSourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Frees the interface-name buffer, then releases the native filter and nulls the pointer
        /// so the base Cleanup skips it.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pSourceInterfaceName);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion

        #region Properties

        public IPAddress DestinationIPAddress
        {
            get { return _ipDestinationAddress; }
            set { _ipDestinationAddress = value; }
        }

        /// <summary>
        /// Stored as given, with no range check. For example, 64 selects a /64 network.
        /// </summary>
        public byte DestinationPrefixLength
        {
            get { return _byDestinationPrefixLength; }
            set { _byDestinationPrefixLength = value; }
        }

        public int DestinationPort
        {
            get { return _iDestinationPort; }
            set { _iDestinationPort = value; }
        }

        public bool ApplicationLayer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _bApplicationLayer;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                _bApplicationLayer = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Filter on a source port alone, with an interface-name buffer alongside the native filter.
    /// </summary>
    public class WFPPortFilter : WFPFilter
    {
        #region Member Variables

        /// <summary>
        /// Source port held as an int and stored without any range check.
        /// </summary>
        int _iSourcePort;

        #endregion

        #region Member variables (COM)

        private IntPtr _pSourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Releases the interface-name buffer and then the native filter, in the same order as the
        /// other subclasses.
        /// </summary>
        unsafe private void Cleanup()
        {
            Marshal.FreeHGlobal(this._pSourceInterfaceName);

            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion

        #region Properties

        public int SourcePort
        {
            get { return _iSourcePort; }
            set { _iSourcePort = value; }
        }

        #endregion
    }

    public partial class WFPPerAppBypassFilter : WFPFilter
    {
        #region Member Variables

        /// <summary>
        /// Application path, display name and local address are held as managed values on the
        /// wrapper.
        /// </summary>
        String _szApplicationPath;
        String _szDisplayName;

        IPAddress _ipLocalAddress;
        #endregion

        #region Member variables (COM)

        private IntPtr _pSourceInterfaceName;

        protected IntPtr pSourceInterfaceName
        {
            get { return _pSourceInterfaceName; }
            set { _pSourceInterfaceName = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Empty, so this class releases no buffer of its own. The native filter is still released,
        /// because base.Dispose(true) runs the base Cleanup, which finds _pCWFPFilter still set.
        /// </summary>
        private void Cleanup()
        {
        }

        private void FinalCleanup()
        {

        }

        #endregion
        
        #region Properties

        /// <summary>
        /// These public properties keep their leading-underscore names and simply wrap the three
        /// fields above.
        /// </summary>
        public String _applicationPath
        {
            get { return _szApplicationPath; }
            set { _szApplicationPath = value; }
        }

        public String _displayName
        {
            get { return _szDisplayName; }
            set { _szDisplayName = value; }
        }

        public IPAddress _localIPAddress
        {
            get { return _ipLocalAddress; }
            set{ _ipLocalAddress = value; }
        }

        #endregion
    }

    /// <summary>
    /// Permit is 0 and Deny is 1. Allow and Block are aliases with the same values, so Allow ==
    /// Permit and Block == Deny are both true, and ToString may return either name.
    /// </summary>
    public enum FilterAction
    {
        Permit,
        Deny,
        Allow = Permit,
        Block = Deny
    }

     #endregion

    /// <summary>
    /// Contains methods that calls into public functions of the native CWFPManager class.
    /// </summary>
    public partial class WFPManager : IDisposable
    {
        #region Helper methods

        /// <summary>
        /// Adds a list of WFPFilters to the session.
        /// </summary>
        /// <param name="filters">A collections of WFPFilters to add to the session</param>
        /// <returns>Always zero</returns>
        public int AddFilters(List<WFPFilter> filters)
        {
            // Filters go to AddFilter in list order. A null list throws at the foreach. An
            // exception from one AddFilter stops the loop, and earlier filters have already been
            // passed on.
            foreach (WFPFilter wf in filters)
            {
                AddFilter(wf);
            }

            // Any result from AddFilter is ignored, so this return value carries no status.
            return 0;
        }

        /// <summary>
        /// Removes a list of WFPFilters from the session.
        /// </summary>
        /// <param name="filters">A collections of WFPFilters to remove from the session</param>
        /// <returns>Always zero</returns>
        public int RemoveFilters(List<WFPFilter> filters)
        {
            // Mirrors AddFilters. Filters go to RemoveFilter in list order, and an exception stops
            // the loop partway through.
            foreach (WFPFilter wf in filters)
            {
                RemoveFilter(wf);
            }

            return 0;
        }


        /// <summary>
        /// Package Bypass filters are not supported; this method always throws.
        /// </summary>
        /// <param name="weight">The weight of the filters</param>
        /// <param name="applicationPath">The path to the application on disk</param>
        /// <param name="applicationDisplayName">The display/package name of the application</param>
        /// <param name="localIPAddress">The local IP address to bind the filters to</param>
        /// <param name="includeIPv6Filters">True if IPv6 filters should be added</param>
        /// <exception cref="NotSupportedException">Always thrown</exception>
        public List<WFPFilter> AddPackageBypassFilter(
        uint weight,
        string applicationPath,
        string applicationDisplayName,
        IPAddress localIPAddress,
        [MarshalAs(UnmanagedType.U1)] bool includeIPv6Filters)
        {
            // No argument is read before the throw, so even null arguments produce
            // NotSupportedException rather than an argument exception.
            throw new NotSupportedException("Package bypass filters are only supported on Windows 8 and newer as they rely on application packages.");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Treats the first field of the native manager as a pointer to a null-terminated wide
        /// string and copies it into a new managed string. _pCWFPManager is null after Cleanup, and
        /// nothing here checks for that, so this must not be read after Dispose.
        /// </summary>
        public unsafe string szSessionName
        {
            get { return new string(*(char**)_pCWFPManager); }
        }

        /// <summary>
        /// Same as szSessionName at byte offset 4. The three name pointers at offsets 0, 4 and 8
        /// sit 4 bytes apart, which matches a layout with 4-byte pointers.
        /// </summary>
        public unsafe string szProviderName
        {
            get { return new string(*(char**)((byte*)_pCWFPManager + 4)); }
        }

        /// <summary>
        /// Third name pointer, at byte offset 8, copied the same way as the other two.
        /// </summary>
        public unsafe string szSubLayerName
        {
            get { return new string(*(char**)((byte*)_pCWFPManager + 8)); }
        }

        /// <summary>
        /// A GUID takes 16 bytes. After the three name pointers fill bytes 0 to 11, the session
        /// GUID starts at 12, the provider GUID at 12 + 16 = 28 and the sublayer GUID at 28 + 16 =
        /// 44. FromNativeGUID turns the native bytes into a managed Guid.
        /// </summary>
        public unsafe Guid SessionGuid
        {
            get
            {
                Guid result = Module1.FromNativeGUID((_GUID*)((byte*)_pCWFPManager + 12));

                // Keep Garbage collector away until this method finishes
                GC.KeepAlive(this);

                return result;
            }
        }

        /// <summary>
        /// Provider GUID, read at offset 28 and converted the same way as SessionGuid.
        /// </summary>
        public unsafe Guid ProviderGuid
        {
            get
            {
                Guid result = Module1.FromNativeGUID((_GUID*)((byte*)_pCWFPManager + 28));

                // Keep Garbage collector away until this method finishes
                GC.KeepAlive(this);

                return result;
            }
        }

        /// <summary>
        /// Sublayer GUID, read at offset 44, just past the provider GUID.
        /// </summary>
        public unsafe Guid SubLayerGuid
        {
            get
            {
                Guid result = Module1.FromNativeGUID((_GUID*)((byte*)_pCWFPManager + 44));

                // Keep Garbage collector away until this method finishes
                GC.KeepAlive(this);

                return result;
            }
        }

        #endregion

        #region Inherited methods 

        /// <summary>
        /// Only the disposing branch does work. FinalCleanup is empty, so filters, the engine and
        /// the native manager are released only through the public Dispose().
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Cleanup();
            }
            else
            {
                this.FinalCleanup();
            }
        }

        /// <summary>
        /// The IsDisposed guard makes a repeated call return at once. Otherwise it tears down the
        /// tracked filters and the engine if installed, then the native manager, and only then
        /// marks the object disposed.
        /// </summary>
        unsafe private void Cleanup()
        {
            if (IsDisposed)
            {
                return;
            }

            // Filters are removed and the engine uninstalled only when _bEnginedInstalled is set.
            // The native manager below is destroyed in either case.
            if (this._bEnginedInstalled)
            {
                // A manual walk over _managedFilters, which works like a foreach. Each filter goes
                // to RemoveFilter before UninstallEngine runs, so removal happens while the engine
                // is still installed. A null list throws here.
                IEnumerator<WFPFilter> enumerator = _managedFilters.GetEnumerator();

                if (enumerator.MoveNext())
                {
                    do
                    {
                        WFPFilter current = enumerator.Current;
                        
                        RemoveFilter(current);
                    }
                    while (enumerator.MoveNext());
                }

                UninstallEngine();
            }

            // Same pattern as the filter wrappers. DestroyManager runs on the pointer before
            // delete releases it, and the field is nulled afterwards.
            CWFPManager* pManager = _pCWFPManager;

            if (pManager != null)
            {
                Module1.DestroyManager(pManager);
                Module1.delete(pManager, 196u);
            }

            _pCWFPManager = null;

            // Set last, with no try around the steps above. If any of them throws, IsDisposed
            // stays false, and a later Dispose call runs Cleanup again from the top.
            IsDisposed = true;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);

        }

        private void FinalCleanup()
        {
 
        }

        /// <summary>
        /// Runs the disposing path, then suppresses finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true/*disposing*/);

            //
            // Stop Finalization process. Life of this class instance is over
            //
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Member Variables

        /// <summary>
        /// Guard checked first in Cleanup, so the teardown runs to completion at most once.
        /// </summary>
        private bool IsDisposed;
        /// <summary>
        /// Native manager from which the name and GUID properties read at fixed byte offsets. It is
        /// null once Cleanup has finished.
        /// </summary>
        unsafe private CWFPManager* _pCWFPManager;

        /// <summary>
        /// Decides whether Cleanup removes the tracked filters and calls UninstallEngine.
        /// </summary>
        private bool _bEnginedInstalled;

        /// <summary>
        /// Filters that Cleanup passes to RemoveFilter one by one before uninstalling the engine.
        /// </summary>
        private List<WFPFilter> _managedFilters;

        #endregion
    }

    /// <summary>
    /// Filter on a single protocol number.
    /// </summary>
    public class WFPProtocolFilter : WFPFilter
    {
        #region Member Variables

        /// <summary>
        /// Protocol number held in a byte, so any value from 0 to 255 can be stored. For example, 6
        /// is TCP and 17 is UDP in the IANA numbering.
        /// </summary>
        byte ucProtocol;

        #endregion

        #region Member variables (COM)

        private IntPtr _pApplicationPath;

        private IntPtr pApplicationPath
        {
            get { return _pApplicationPath; }
            set { _pApplicationPath = value; }
        }

        #endregion

        #region Inherited Methods

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Cleanup();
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
                    this.FinalCleanup();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Releases the native filter only. Nothing is passed to FreeHGlobal here, and the pointer
        /// is nulled so the base Cleanup skips it.
        /// </summary>
        unsafe private void Cleanup()
        {
            CWFPFilter* pFilter = _pCWFPFilter;

            if (pFilter != null)
            {
                Module1.DestroyFilter(pFilter);
                Module1.delete(pFilter, 872u);
            }

            _pCWFPFilter = null;

            // Keep Garbage collector away until this method finishes
            GC.KeepAlive(this);
        }

        private void FinalCleanup()
        {

        }

        #endregion

        #region Properties

        public byte Protocol
        {
            get { return ucProtocol; }
            set { ucProtocol = value; }
        }

        #endregion
    }
}
