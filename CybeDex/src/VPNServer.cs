/*
 * Models one VPN endpoint that is read from JSON and carried through data-contract serialization.
 * Per-protocol addresses, hostnames, ports and URLs come from the optional ProtocolConfig first
 * and fall back to the server-wide values. Identity rests only on the IP: both Equals overloads,
 * GetHashCode and the == and != operators compare IP alone, so entries with different ranks but
 * the same IP are equal. PingAsync pings the protocol's IP, logs the result and raises
 * PingCompleted before returning. Flag and IsPinned raise PropertyChanged, and Flag resolves its
 * path lazily from CountryCode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using WelleRo.Utilities;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Schema;

namespace CybeDex
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(string))]
    [KnownType(typeof(int))]
    [KnownType(typeof(bool))]
    [KnownType(typeof(Protocol))]
    [KnownType(typeof(List<Protocol>))]
    [KnownType(typeof(HealthStatus))]
    public class VPNServer : IVpnServer, INotifyPropertyChanged, IEquatable<VPNServer>
    {
        /// <summary>
        /// IsPrivateServer matches this ignoring case, so "srv" also counts.
        /// </summary>
        private const string FenlatecCloudServerCountryCode = "SRV";

        private const int PingTimeOutMilliseconds = 5000; // five-second timeout
        /// <summary>
        /// This is the default hop limit for PingAsync; 255 is the largest value an 8-bit TTL can
        /// hold.
        /// </summary>
        private const int PingTimeToLive = 255;

        /// <summary>
        /// Built once as a static instance, the schema declares property types only. Nothing is
        /// marked required, and protocol_config reuses the collection's own schema.
        /// </summary>
        public static JsonSchema VpnServerSchema { get; } = new JsonSchema
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { "basename", new JsonSchema { Type = JsonSchemaType.String } },
                { "country_code", new JsonSchema { Type = JsonSchemaType.String } },
                { "hostname", new JsonSchema { Type = JsonSchemaType.String } },
                { "ip", new JsonSchema { Type = JsonSchemaType.String } },
                { "name", new JsonSchema { Type = JsonSchemaType.String } },
                { "rank", new JsonSchema { Type = JsonSchemaType.String } },
                { "region", new JsonSchema { Type = JsonSchemaType.String } },
                { "hub", new JsonSchema { Type = JsonSchemaType.String } },
                { "protocols", new JsonSchema { Type = JsonSchemaType.Array, Items = new List<JsonSchema> {new JsonSchema { Type = JsonSchemaType.String }} } },
                { "protocol_config", PerLocationProtocolConfigCollection.PerLocationProtocolConfigCollectionSchema },
                { "status",  new JsonSchema { Type = JsonSchemaType.String } },
                { "spoke_id",  new JsonSchema { Type = JsonSchemaType.String } }
            }
        };

        /// <summary>
        /// This is the constructor Json.NET uses. ProtocolConfig and ServerType are not parameters,
        /// so they are filled afterwards through their setters.
        /// </summary>
        [JsonConstructor]
        public VPNServer(string fqdn, string basename, string ip, string location, int rank, string countryCode,
            string region, string hub, List<Protocol> supportedProtocols, HealthStatus status, string spokeId)
        {
            Fqdn = fqdn;
            Basename = basename;
            IP = ip;
            Location = location;
            Rank = rank;
            CountryCode = countryCode;
            Region = region;
            Hub = hub;
            SupportedProtocols = supportedProtocols;
            Status = status;
            SpokeId = spokeId;
        }

        /// <summary>
        /// Copies the constructor values with a new rank. The SupportedProtocols list is shared,
        /// not cloned, and ProtocolConfig, ServerType, Flag and IsPinned are not carried over.
        /// </summary>
        public VPNServer(VPNServer original, int rank) :
            this(original.Fqdn, original.Basename, original.IP, original.Location, rank, original.CountryCode,
                original.Region, original.Hub, original.SupportedProtocols, original.Status, original.SpokeId)
        {
        }

        /// <summary>
        /// IP is private and get-only, so outside code reaches it through GetIpFor or GetAllIPs. It
        /// is the sole input to equality and hashing.
        /// </summary>
        [JsonProperty(PropertyName = "ip")]
        [DataMember]
        private string IP { get; }

        /// <summary>
        /// Without a JsonProperty name, Json.NET matches "basename" to this property
        /// case-insensitively.
        /// </summary>
        [DataMember]
        public string Basename { get; set; }

        [JsonProperty(PropertyName = "name")]
        [DataMember]
        public string Location { get; set; }

        [JsonProperty(PropertyName = "rank")]
        [DataMember]
        public int Rank { get; set; }

        [JsonProperty(PropertyName = "region")]
        [DataMember]
        public string Region { get; set; }

        [JsonProperty(PropertyName="hub")]
        [DataMember]
        public string Hub { get; set; }

        [JsonProperty(PropertyName = "server_type")]
        [DataMember]
        public string ServerType { get; set; }

        [JsonProperty(PropertyName = "protocols", ItemConverterType = typeof(ProtocolEnumConverter))]
        [DataMember]
        public List<Protocol> SupportedProtocols { get; set; }

        [JsonProperty(PropertyName = "hostname")]
        [DataMember]
        public string Fqdn { get; set; }

        [JsonProperty(PropertyName = "protocol_config")]
        [DataMember]
        public PerLocationProtocolConfigCollection ProtocolConfig { get; set; }

        [JsonProperty(PropertyName = "country_code")]
        [DataMember]
        public string CountryCode { get; set; }

        [JsonProperty(PropertyName = "status")]
        [DataMember]
        public HealthStatus Status { get; set; }

        [JsonProperty(PropertyName = "spoke_id")]
        [DataMember]
        public string SpokeId { get; set; }

        private string flag;

        [DataMember]
        public string Flag
        {
            get
            {
                // A blank value is re-resolved on every read until the lookup yields something
                // non-blank. Filling it here raises no PropertyChanged.
                if (string.IsNullOrWhiteSpace( flag ))
                {
                    flag = this.Resolve<IFileUtilities>().GetCountryFlagPath( CountryCode );
                }

                return flag;
            }
            set
            {
                // Skipping an unchanged value avoids a redundant notification; IsPinned, by
                // contrast, notifies on every set.
                if ( value == flag ) return;

                flag = value;
                PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof(Flag) ) );
            } 
        }

        private bool isPinned;

        public event PingCompletedEventHandler PingCompleted;

        public bool IsPinned
        {
            get { return isPinned; }
            set
            {
                isPinned = value;
                PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( IsPinned ) ) );
            }
        }

        /// <summary>
        /// A non-blank SpokeId wins. Otherwise the first dot-separated label of the protocol's FQDN
        /// or the server Fqdn is used, so "node7.host" gives "node7". The result is null if both
        /// hostnames are null.
        /// </summary>
        public string GetSpokeFor(Protocol protocol) =>
            (string.IsNullOrWhiteSpace(SpokeId) ? null : SpokeId) ??
            (ProtocolConfig?[protocol]?.FQDN ?? Fqdn)?.Split('.')[0];

        /// <summary>
        /// Returns null when there is no config or no entry for the protocol, because there is no
        /// server-wide URL to fall back to.
        /// </summary>
        public string GetUrlFor(Protocol protocol) => ProtocolConfig?[protocol]?.Url;

        public IEnumerable<string> GetAllIPs()
        {
            // The server IP comes first and duplicates are kept, so one address can appear more
            // than once.
            var ips = new List<string> {IP};
            var protocolConfig = ProtocolConfig;
            if (protocolConfig != null)
            {
                ips.AddRange(protocolConfig.GetAllIPs());
            }
            return ips;
        }

        public string GetFqdnFor(Protocol protocol) => ProtocolConfig?[protocol]?.FQDN ?? Fqdn;

        public string GetIpFor(Protocol protocol) => ProtocolConfig?[protocol]?.IP ?? IP;

        /// <summary>
        /// Unlike FQDN and IP, ports have no server-wide fallback, so the result is null without a
        /// protocol entry.
        /// </summary>
        public PortRangeCollectionSpec GetPortsFor(Protocol protocol) => ProtocolConfig?[protocol]?.Ports;

        public async Task<PingReply> PingAsync(Protocol protocol, int timeoutMilliseconds = PingTimeOutMilliseconds, int ttl = PingTimeToLive)
        {
            PingReply reply;
            using( var ping = new Ping() )
            {
                // Sends a zero-filled 74-byte payload with don't-fragment set.
                // ConfigureAwait(false) lets the logging and the PingCompleted handlers run on a
                // thread-pool thread.
                reply = await ping.SendPingAsync( GetIpFor( protocol ), timeoutMilliseconds, new byte[74], new PingOptions( ttl, true ) ).ConfigureAwait( false );
            }

            this.Resolve<Log.ILogger>().Log( Log.AlertLevels.Trace, $"Ping {reply.Status} - {reply.RoundtripTime}ms - {this}" );

            // Raised for timeouts and other failures too, with Success false. If SendPingAsync
            // throws, no event fires and the exception propagates.
            PingCompleted?.Invoke( this, new PingEventArgs( reply, reply.RoundtripTime, reply.Status == IPStatus.Success ) );

            return reply;
        }

        public bool Supports( Protocol protocol )
        {
            // A null protocol list means no protocol is supported.
            return SupportedProtocols?.Contains( protocol ) ?? false;
        }

        public bool IsPrivateServer()
        {
            return string.Equals(CountryCode, FenlatecCloudServerCountryCode, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals( object obj )
        {
            var other = obj as VPNServer;
            return other != null && other.IP == IP;
        }


        public bool Equals( VPNServer other )
        {
            return ReferenceEquals( this, other ) || ( !ReferenceEquals( other, null ) && string.Equals( IP, other.IP ) );
        }

        public override int GetHashCode()
        {
            // A null IP hashes to 0, consistent with Equals treating two null-IP servers as equal.
            return IP?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            // A null SupportedProtocols is shown as an empty protocol list.
            return
                $"{Fqdn}({IP}) {Location}-{CountryCode} rank[{Rank}] protocols[{string.Join(",", SupportedProtocols ?? Enumerable.Empty<Protocol>())}]";
        }

        public static bool operator ==( VPNServer left, VPNServer right )
        {
            // The static object.Equals returns true when both sides are null and false when only
            // one is, and otherwise calls the IP-based Equals override.
            return Equals( left, right );
        }

        public static bool operator !=( VPNServer left, VPNServer right )
        {
            return !Equals( left, right );
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
