using System;
using System.Collections.Generic;

namespace QuaveVia.Classes
{
    /// <summary>
    /// Managed view of one firewall app container record.
    /// </summary>
    public interface IFirewallAppContainer
    {
        string AppContainerSid { get; set; }
        string UserSid { get; set; }
        string AppContainerName { get; set; }
        string DisplayName { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string PackageFullName { get; set; }
    }

    public interface IFirewallAppContainerProvider
    {
        IEnumerable<IFirewallAppContainer> GetPackages();
    }

    /// <summary>
    /// Native layout of a firewall app container record. Field order and types must match the
    /// native struct, so do not reorder them.
    /// </summary>
    internal struct INET_FIREWALL_APP_CONTAINER
    {
        /// <summary>
        /// The pointer fields point to memory this struct does not own.
        /// </summary>
        public IntPtr appContainerSid;
        public IntPtr userSid;
        public IntPtr appContainerName;
        public IntPtr displayName;
        public IntPtr description;
        public INET_FIREWALL_AC_CAPABILITIES capabilities;
        public INET_FIREWALL_AC_BINARIES binaries;
        public IntPtr workingDirectory;
        public IntPtr packageFullName;
    }

    /// <summary>
    /// Native layout of a container's capabilities: a count and a pointer to that many
    /// SID_AND_ATTRIBUTES.
    /// </summary>
    internal struct INET_FIREWALL_AC_CAPABILITIES
    {
        public uint count;
        public IntPtr capabilities;
    }

    /// <summary>
    /// Native layout of a container's binaries: a count and a pointer to that many path strings.
    /// </summary>
    internal struct INET_FIREWALL_AC_BINARIES
    {
        public uint count;
        public IntPtr binaries;
    }
}
