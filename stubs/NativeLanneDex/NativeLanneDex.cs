// Stand-in for the native C++ half of LanneDex: its structs and global functions over the Windows
// Filtering Platform, which this host lacks. The functions that the managed half calls keep each
// manager's engine (session, provider, sublayer) and its filters in memory; WfpState lists the
// engines now installed, and writes them to the file that WFP_STANDIN_STATE names, if set, on
// every change (so another process can see them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

using NativeLanneDex;

namespace NativeLanneDex
{
    [StructLayout(LayoutKind.Sequential, Size = 872)]
    public struct CWFPFilter { }

    [StructLayout(LayoutKind.Sequential, Size = 896)]
    public struct CWFPDestinationFilter { }

    [StructLayout(LayoutKind.Sequential, Size = 196)]
    public struct CWFPManager { }

    /// <summary>
    /// A filter as the native layer holds it. Action 0x1001 blocks, 0x1002 permits.
    /// </summary>
    public class NativeFilter
    {
        public uint Action;
        public byte Weight;
        public Guid Layer;
        public bool Inbound;
        public bool ApplicationLayer;
        public IPAddress Address;
        public IPAddress Mask;
        public byte PrefixLength;
        public short Port;
        public string ApplicationPath;
        public string DisplayName;
        public IPAddress LocalAddress;
    }

    /// <summary>
    /// A manager's engine: its session, provider and sublayer, and the filters added to it.
    /// </summary>
    public class NativeEngine
    {
        public string SessionName, ProviderName, SubLayerName;
        public Guid SessionGuid, ProviderGuid, SubLayerGuid;
        public readonly List<NativeFilter> Filters = new List<NativeFilter>();
    }

    public static class WfpState
    {
        /// <summary>
        /// The engines now installed; lock the list to read it.
        /// </summary>
        public static readonly List<NativeEngine> InstalledEngines = new List<NativeEngine>();

        /// <summary>
        /// Writes one line per installed engine ("engine" and its session name) followed by one
        /// line per filter ("filter" and its fields); called with the list locked.
        /// </summary>
        internal static void Write()
        {
            string path = Environment.GetEnvironmentVariable("WFP_STANDIN_STATE");
            if (string.IsNullOrEmpty(path))
                return;
            var lines = new List<string>();
            foreach (NativeEngine engine in InstalledEngines)
            {
                lines.Add("engine " + engine.SessionName);
                lines.AddRange(engine.Filters.Select(f => string.Join(" ", "filter", f.Action == 0x1001 ? "block" : "permit", f.Weight,
                    f.Address, f.Mask, f.PrefixLength, f.Port, f.ApplicationPath, f.LocalAddress)));
            }
            // Replaced whole, so a reader never sees half a state.
            File.WriteAllLines(path + ".tmp", lines);
            if (File.Exists(path))
                File.Replace(path + ".tmp", path, null);
            else
                File.Move(path + ".tmp", path);
        }
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct _GUID { }

public static unsafe class Module1
{
    const uint E_INVALIDARG = 0x80070057;
    const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;

    static readonly Dictionary<IntPtr, NativeFilter> Filters = new Dictionary<IntPtr, NativeFilter>();
    static readonly Dictionary<IntPtr, NativeEngine> Managers = new Dictionary<IntPtr, NativeEngine>();

    public static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void delete(void* block)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    public static void delete(void* block, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    public static Guid FromNativeGUID(_GUID* guid)
    {
        return *(Guid*)guid;
    }

    static IPAddress FromHostOrder(uint address)
    {
        return new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)address)));
    }

    static CWFPFilter* Register(CWFPFilter* filter, NativeFilter native)
    {
        lock (WfpState.InstalledEngines)
            Filters[(IntPtr)filter] = native;
        return filter;
    }

    /// <summary>
    /// IPv4 destination filter on the given layer; address and mask in host order.
    /// </summary>
    public static CWFPDestinationFilter* CreateDestinationFilter(CWFPDestinationFilter* @this, uint action, byte weight, uint address, uint mask, short port, _GUID layer)
    {
        Register((CWFPFilter*)@this, new NativeFilter { Action = action, Weight = weight, Layer = *(Guid*)&layer, Address = FromHostOrder(address), Mask = FromHostOrder(mask), Port = port });
        return @this;
    }

    public static CWFPDestinationFilter* CreateDestinationFilter(CWFPDestinationFilter* @this, uint action, byte weight, uint address, uint mask, short port, int inbound, int appLayer)
    {
        Register((CWFPFilter*)@this, new NativeFilter { Action = action, Weight = weight, Inbound = inbound != 0, ApplicationLayer = appLayer != 0, Address = FromHostOrder(address), Mask = FromHostOrder(mask), Port = port });
        return @this;
    }

    /// <summary>
    /// IPv6 destination filter; address points at 16 bytes.
    /// </summary>
    public static CWFPFilter* CreateIPv6DestinationFilter(CWFPFilter* @this, uint action, byte weight, byte* address, byte prefixLength, short port)
    {
        byte[] bytes = new byte[16];
        Marshal.Copy((IntPtr)address, bytes, 0, 16);
        return Register(@this, new NativeFilter { Action = action, Weight = weight, Address = new IPAddress(bytes), PrefixLength = prefixLength, Port = port });
    }

    /// <summary>
    /// Application-layer filter that binds the application's traffic to a local IPv4 address
    /// (host order).
    /// </summary>
    public static CWFPFilter* CreateBypassFilter(CWFPFilter* @this, uint action, byte weight, char* applicationPath, char* displayName, uint localAddress)
    {
        return Register(@this, new NativeFilter { Action = action, Weight = weight, ApplicationLayer = true, ApplicationPath = new string(applicationPath), DisplayName = new string(displayName), LocalAddress = FromHostOrder(localAddress) });
    }

    public static void DestroyFilter(CWFPFilter* filter)
    {
        lock (WfpState.InstalledEngines)
            Filters.Remove((IntPtr)filter);
    }

    public static void fb(CWFPFilter* filter)
    {
        DestroyFilter(filter);
    }

    public static CWFPManager* CreateManager(CWFPManager* @this, char* sessionName, char* providerName, char* subLayerName, _GUID sessionGuid, _GUID providerGuid, _GUID subLayerGuid)
    {
        var engine = new NativeEngine
        {
            SessionName = new string(sessionName), ProviderName = new string(providerName), SubLayerName = new string(subLayerName),
            SessionGuid = *(Guid*)&sessionGuid, ProviderGuid = *(Guid*)&providerGuid, SubLayerGuid = *(Guid*)&subLayerGuid
        };
        // The managed half reads the session name pointer at 0 and the GUIDs at 12, 28 and 44.
        *(IntPtr*)@this = Marshal.StringToHGlobalUni(engine.SessionName);
        *(Guid*)((byte*)@this + 12) = engine.SessionGuid;
        *(Guid*)((byte*)@this + 28) = engine.ProviderGuid;
        *(Guid*)((byte*)@this + 44) = engine.SubLayerGuid;
        lock (WfpState.InstalledEngines)
            Managers[(IntPtr)@this] = engine;
        return @this;
    }

    public static void DestroyManager(CWFPManager* manager)
    {
        lock (WfpState.InstalledEngines)
            Managers.Remove((IntPtr)manager);
        Marshal.FreeHGlobal(*(IntPtr*)manager);
    }

    /// <summary>
    /// Opens the session and adds the provider and the sublayer.
    /// </summary>
    public static void InstallEngine(CWFPManager* manager)
    {
        lock (WfpState.InstalledEngines)
        {
            NativeEngine engine = Managers[(IntPtr)manager];
            if (!WfpState.InstalledEngines.Contains(engine))
                WfpState.InstalledEngines.Add(engine);
            WfpState.Write();
        }
    }

    /// <summary>
    /// Deletes the filters, the sublayer and the provider and closes the session.
    /// </summary>
    public static void UninstallEngine(CWFPManager* manager)
    {
        lock (WfpState.InstalledEngines)
        {
            NativeEngine engine = Managers[(IntPtr)manager];
            engine.Filters.Clear();
            WfpState.InstalledEngines.Remove(engine);
            WfpState.Write();
        }
    }

    public static uint AddFilter(CWFPManager* manager, CWFPFilter* filter)
    {
        lock (WfpState.InstalledEngines)
        {
            NativeFilter native;
            if (!Filters.TryGetValue((IntPtr)filter, out native))
                return E_INVALIDARG;
            Managers[(IntPtr)manager].Filters.Add(native);
            WfpState.Write();
            return 0;
        }
    }

    public static uint RemoveFilter(CWFPManager* manager, CWFPFilter* filter)
    {
        lock (WfpState.InstalledEngines)
        {
            NativeFilter native;
            if (Filters.TryGetValue((IntPtr)filter, out native) && Managers[(IntPtr)manager].Filters.Remove(native))
            {
                WfpState.Write();
                return 0;
            }
            return FWP_E_FILTER_NOT_FOUND;
        }
    }
}
