/*
 * Immutable value types that carry application, connection and server data, marked for both
 * data-contract and [Serializable] serialization. ApplicationItemInfo and VpnServerInfo also
 * implement ISerializable: GetObjectData writes each member under a name string and the private
 * constructor reads them back by the same strings, so renaming a key on one side alone breaks
 * round trips. ConnectionInfo embeds a VpnServerInfo, so its equality and hash code depend on
 * VpnServerInfo's. ConnectionState pairs a status with a sub-status and offers four ready-made
 * combinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex.Structs
{
    [Serializable]
    [DataContract]
    public struct ApplicationItemInfo : IEquatable<ApplicationItemInfo>, ISerializable
    {
        [DataMember]
        public string ApplicationName { get; }
        [DataMember]
        public string ConnectionMode { get; }
        [DataMember]
        public List<string> ApplicationExecutablePathList { get; }

        /// <summary>
        /// ConnectionMode keeps the enum's name text from ToString, not its number, and the path
        /// list is copied into a new List, so later changes to the caller's sequence do not show
        /// here; a null sequence stays null.
        /// </summary>
        public ApplicationItemInfo(string name, CybeDex.Enums.PerAppBehavior Mode, IEnumerable<string> applicationExecutablePathList)
        {
            ApplicationName = name;
            ConnectionMode = Mode.ToString();
            ApplicationExecutablePathList = applicationExecutablePathList?.ToList();
        }

        /// <summary>
        /// Called by the formatter during ISerializable deserialization; the keys must match those
        /// written in GetObjectData.
        /// </summary>
        private ApplicationItemInfo(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            ApplicationName = info.GetValueOrNull<string>("ApplicationName");
            ConnectionMode = info.GetValueOrNull<string>("ConnectionMode");
            ApplicationExecutablePathList = info.GetValueOrNull<List<string>>("ApplicationExecutablePathList");
        }

        /// <summary>
        /// LinkDemand requires the direct caller to hold the serialization formatter permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("ApplicationName", ApplicationName);
            info.AddValueIfNotNull("ConnectionMode", ConnectionMode);
            info.AddValueIfNotNull("ApplicationExecutablePathList", ApplicationExecutablePathList);
        }

        public bool Equals(ApplicationItemInfo other)
        {
            // The path lists are compared by reference, so two values with equal paths in separate
            // lists are unequal unless they share one List instance.
            return string.Equals(ApplicationName, other.ApplicationName) && Equals(ConnectionMode, other.ConnectionMode) && Equals(ApplicationExecutablePathList, other.ApplicationExecutablePathList);
        }
    }

    [Serializable]
    [DataContract]
    public struct ConnectionCountInfo
    {
        [DataMember]
        public int ConnectionAttempts { get; }
        [DataMember]
        public int ConnectionFails { get; }
        [DataMember]
        public int ConnectionSuccesses { get; }
        [DataMember]
        public int Disconnects { get; }

        /// <summary>
        /// The four counters are stored as given; nothing checks that fails and successes add up to
        /// attempts or that any count is non-negative.
        /// </summary>
        public ConnectionCountInfo(int connectionAttempts, int connectionFails, int connectionSuccesses, int disconnects)
        {
            ConnectionAttempts = connectionAttempts;
            ConnectionFails = connectionFails;
            ConnectionSuccesses = connectionSuccesses;
            Disconnects = disconnects;
        }
    }

    [Serializable]
    [DataContract]
    public struct ConnectionInfo : IEquatable<ConnectionInfo>
    {
        [DataMember]
        public Protocol Protocol { get; }
        [DataMember]
        public VpnServerInfo Server { get; }
        [DataMember]
        public DateTime StartTime { get; }
        [DataMember]
        public FenlatecConnectCause ConnectCause { get; }

        public ConnectionInfo(Protocol protocol, VpnServerInfo server, DateTime startTime, FenlatecConnectCause connectCause)
        {
            Protocol = protocol;
            Server = server;
            StartTime = startTime;
            ConnectCause = connectCause;
        }

        public bool Equals(ConnectionInfo other)
        {
            // Server comparison goes through VpnServerInfo's field-wise Equals, and DateTime
            // equality compares ticks only, so two start times with equal ticks but different Kind
            // count as equal.
            return Protocol == other.Protocol && Equals(Server, other.Server) && StartTime.Equals(other.StartTime) && ConnectCause == other.ConnectCause;
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectionInfo && Equals((ConnectionInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply-and-XOR wrap on overflow even if overflow checking
                // is on; the chain starts from the protocol number, e.g. WireGuard gives 7, then 7
                // * 397 = 2779 is XORed with the server's hash, and so on for the start time and
                // cause.
                var hashCode = (int)Protocol;
                hashCode = (hashCode * 397) ^ Server.GetHashCode();
                hashCode = (hashCode * 397) ^ StartTime.GetHashCode();
                hashCode = (hashCode * 397) ^ ConnectCause.GetHashCode();
                return hashCode;
            }
        }
    }

    [Serializable]
    public struct ConnectionState : IEquatable<ConnectionState>
    {
        /// <summary>
        /// Each constant pairs a status with the sub-status of the same name; new
        /// ConnectionState(ConnectionStatus.Connected) has SubStatus Undefined and is therefore not
        /// equal to ConnectionState.Connected.
        /// </summary>
        public static readonly ConnectionState Connected = new ConnectionState(ConnectionStatus.Connected, ConnectionSubStatus.Connected);
        public static readonly ConnectionState Connecting = new ConnectionState(ConnectionStatus.Connecting, ConnectionSubStatus.Connecting);
        public static readonly ConnectionState Disconnected = new ConnectionState(ConnectionStatus.Disconnected, ConnectionSubStatus.Disconnected);
        public static readonly ConnectionState Disconnecting = new ConnectionState(ConnectionStatus.Disconnecting, ConnectionSubStatus.Disconnecting);

        public ConnectionStatus Status { get; }
        public ConnectionSubStatus SubStatus { get; }

        public ConnectionState(ConnectionStatus status, ConnectionSubStatus subStatus = ConnectionSubStatus.Undefined)
        {
            Status = status;
            SubStatus = subStatus;
        }

        /// <summary>
        /// Both operators rely on the field-wise Equals, so == compares Status and SubStatus
        /// together.
        /// </summary>
        public static bool operator ==(ConnectionState left, ConnectionState right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionState left, ConnectionState right)
        {
            return !left.Equals(right);
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectionState && Equals((ConnectionState)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Values equal under Equals have equal Status and SubStatus, so they always get
                // the same hash.
                int hashCode = ((int)Status * 397) ^ (int)SubStatus;
                return hashCode;
            }
        }

        public override string ToString()
        {
            // Prints, for example, "Connected (Connected)" for ConnectionState.Connected.
            return $"{Status} ({SubStatus})";
        }

        public bool Equals(ConnectionState other)
        {
            return Status == other.Status && SubStatus == other.SubStatus;
        }

        public ConnectionState With(ConnectionStatus newStatus)
        {
            // Only Status changes and SubStatus is kept, so
            // ConnectionState.Connecting.With(ConnectionStatus.Connected) is Connected with
            // sub-status Connecting and does not equal ConnectionState.Connected.
            return new ConnectionState(newStatus, SubStatus);
        }
    }

    [Serializable]
    [DataContract]
    public struct VpnServerInfo : IEquatable<VpnServerInfo>, ISerializable
    {
        [DataMember]
        public string CountryCode { get; }
        [DataMember]
        public string FlagFilePath { get; }
        [DataMember]
        public string Fqdn { get; }
        [DataMember]
        public string Location { get; }
        [DataMember]
        public string Region { get; }
        [DataMember]
        public List<Protocol> SupportedProtocols { get; }
        [DataMember]
        public string Type { get; }
        [DataMember]
        public HealthStatus Status { get; }

        /// <summary>
        /// Builds a server known only by location: all other text and the protocol list are null
        /// and Status is Healthy.
        /// </summary>
        public VpnServerInfo(string location)
        {
            CountryCode = null;
            FlagFilePath = null;
            Fqdn = null;
            Location = location;
            Region = null;
            SupportedProtocols = null;
            Type = null;
            Status = HealthStatus.Healthy;
        }

        public VpnServerInfo(string countryCode, string flagFilePath, string fqdn, string location, string region, IEnumerable<Protocol> supportedProtocols, string type, HealthStatus status)
        {
            CountryCode = countryCode;
            FlagFilePath = flagFilePath;
            Fqdn = fqdn;
            Location = location;
            Region = region;
            // The protocols are copied into a new List; null stays null, and Supports then answers
            // false for every protocol.
            SupportedProtocols = supportedProtocols?.ToList();
            Type = type;
            Status = status;
        }

        public VpnServerInfo(IVpnServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            // Takes each member straight from the server, with Flag going to FlagFilePath and
            // ServerType to Type.
            CountryCode = server.CountryCode;
            FlagFilePath = server.Flag;
            Fqdn = server.Fqdn;
            Location = server.Location;
            Region = server.Region;
            SupportedProtocols = server.SupportedProtocols;
            Type = server.ServerType;
            Status = server.Status;
        }

        private VpnServerInfo(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            CountryCode = info.GetValueOrNull<string>("CountryCode");
            FlagFilePath = info.GetValueOrNull<string>("FlagFilePath");
            Fqdn = info.GetValueOrNull<string>("Fqdn");
            Location = info.GetValueOrNull<string>("Location");
            Region = info.GetValueOrNull<string>("Region");
            SupportedProtocols = info.GetValueOrNull<List<Protocol>>("SupportedProtocols");
            Type = info.GetValueOrNull<string>("Type");
            // Status, a struct, is read with GetValueStruct while the reference members use
            // GetValueOrNull.
            Status = info.GetValueStruct<HealthStatus>("Status");
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("CountryCode", CountryCode);
            info.AddValueIfNotNull("FlagFilePath", FlagFilePath);
            info.AddValueIfNotNull("Fqdn", Fqdn);
            info.AddValueIfNotNull("Location", Location);
            info.AddValueIfNotNull("Region", Region);
            info.AddValueIfNotNull("SupportedProtocols", SupportedProtocols);
            info.AddValueIfNotNull("Type", Type);
            info.AddValueIfNotNull("Status", Status);
        }

        public bool Equals(VpnServerInfo other)
        {
            // SupportedProtocols is compared by reference, so separately built lists with the same
            // protocols make two servers unequal; Matches compares by Fqdn alone.
            return string.Equals(CountryCode, other.CountryCode)
                   && string.Equals(FlagFilePath, other.FlagFilePath)
                   && string.Equals(Fqdn, other.Fqdn)
                   && string.Equals(Location, other.Location)
                   && string.Equals(Region, other.Region)
                   && Equals(SupportedProtocols, other.SupportedProtocols)
                   && string.Equals(Type, other.Type)
                   && Equals(Status, other.Status);
        }

        public override bool Equals(object obj)
        {
            return obj is VpnServerInfo && Equals((VpnServerInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each non-null member's hash is folded in by multiplying the running value by 397
                // and XOR-ing; null members and a zero Status add 0. The list contributes its
                // reference hash, matching the reference comparison in Equals.
                return ((((((((((((((CountryCode != null ? CountryCode.GetHashCode() : 0) * 397)
                            ^ (FlagFilePath != null ? FlagFilePath.GetHashCode() : 0)) * 397)
                          ^ (Fqdn != null ? Fqdn.GetHashCode() : 0)) * 397)
                        ^ (Location != null ? Location.GetHashCode() : 0)) * 397)
                       ^ (Region != null ? Region.GetHashCode() : 0)) * 397)
                       ^ (SupportedProtocols != null ? SupportedProtocols.GetHashCode() : 0)) * 397)
                       ^ (Type != null ? Type.GetHashCode() : 0)) * 397)
                       ^ (Status != 0 ? Status.GetHashCode() : 0);
            }
        }

        public bool Matches(VpnServerInfo other)
        {
            // Only the Fqdn counts, compared ordinally and case-sensitively; two servers built
            // from a location alone both have a null Fqdn and therefore match each other.
            return string.Equals(Fqdn, other.Fqdn);
        }

        public bool Supports(Protocol protocol)
        {
            // A null protocol list answers false rather than throwing.
            return SupportedProtocols?.Contains(protocol) ?? false;
        }
    }
}
