/*
 * Defines the Protocol enum, with fixed numbers, Description texts and alias names that share
 * values, plus helpers around it. ProtocolExtensions ranks protocols by a fixed preference list,
 * converts to and from short display strings, and looks up default ports in the
 * IVpnAppConfigEntries service resolved from Catel's ServiceLocator on each call.
 * ProtocolEnumConverter writes a Protocol into JSON as its Description text and reads text back
 * through the description lookup, with Unset as the fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Catel.IoC;
using WelleRo.Utilities;
using Newtonsoft.Json;

namespace CybeDex.Enums
{
	/// <summary>
	/// Values are explicit, so keep numbers fixed when adding members. Unset is -1, not 0.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum Protocol
	{
		[EnumMember]
		Unset = -1,
		[EnumMember]
		[Description("IKEv2")]
		IKEv2 = 1,
		[EnumMember]
		[Description("OpenVPN-256")]
		OpenVPN256 = 3,
		[EnumMember]
		[Description("Chameleon")]
		Chameleon = 4,
		[EnumMember]
		[Description("Chameleon:v2")]
		Chameleon2 = 5,
		[EnumMember]
		[Description("Chameleon:v3")]
		Chameleon3 = 6,
		[EnumMember]
		[Description("WireGuard")]
		WireGuard = 7,
		[EnumMember]
		[Description("OpenVPN-160")]
		OpenVPN160 = 2,
		[EnumMember]
		EasyStealth = 8,
		[EnumMember]
		ChameleonTcp = 9,
		[EnumMember]
		ChameleonUdp = 10,
		[EnumMember]
		PPTP = 11,
		[EnumMember]
		TcpUdpHttp = 12,
		[EnumMember]
		HttpSocks443 = 13,
		[EnumMember]
		Tcp = 14,
		// Other names the client and service use for the members above.
		NotSet = Unset,
		NotSelected = Unset,
		/// <summary>
		/// Each alias has the same number as its target, so Protocol.OpenVPN == Protocol.OpenVPN256
		/// and ToString may print either name; the Description is repeated so both names carry the
		/// same text.
		/// </summary>
		[Description("OpenVPN-256")]
		OpenVPN = OpenVPN256,
		[Description("Chameleon:v2")]
		OpenVpnSsl = Chameleon2,
		[Description("Chameleon:v3")]
		OpenVpnSslTap = Chameleon3,
		[Description("WireGuard")]
		Wireguard = WireGuard
	}

    public static class ProtocolExtensions
    {
        private static readonly IReadOnlyList<Protocol> PreferedProtocolList = new List<Protocol>
        {
            Protocol.OpenVPN256,
            Protocol.Chameleon3,
            Protocol.Chameleon2,
            Protocol.Chameleon,
            Protocol.IKEv2,
            Protocol.WireGuard,
            
        };

        private static readonly IReadOnlyDictionary<Protocol, string> ProtocolFriendlyStrings = new Dictionary<Protocol, string>
        {
            { Protocol.Chameleon, "Chameleon" },
            { Protocol.Chameleon2, "Chameleon" },
            { Protocol.Chameleon3, "Chameleon" },
            { Protocol.IKEv2, "IKEv2" },
            { Protocol.OpenVPN256, "OpenVPN - 256 bit" },
            { Protocol.WireGuard, "WireGuard" },
            { Protocol.Unset, "Unset" }
        };

        /// <summary>
        /// Only the three Chameleon members count; ChameleonTcp and ChameleonUdp return false.
        /// </summary>
        public static bool IsChameleon(this Protocol protocol)
        {
            switch (protocol)
            {
                case Protocol.Chameleon:
                case Protocol.Chameleon2:
                case Protocol.Chameleon3:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Puts the protocols in the order of the preferred list; those not on it follow, in the
        /// order given.
        /// </summary>
        public static IEnumerable<Protocol> OrderByPreference(this IEnumerable<Protocol> protocols)
        {
            // The sort key is how many preferred entries come before the protocol, so a protocol
            // not on the list counts all six and every such one ties; OrderBy is stable, which
            // keeps their input order. For example, WireGuard, PPTP, OpenVPN256, Chameleon2 get
            // keys 5, 6, 0, 2 and come out as OpenVPN256, Chameleon2, WireGuard, PPTP.
            return protocols.OrderBy(protocol => PreferedProtocolList.TakeWhile(preferred => preferred != protocol).Count());
        }

        public static string ToFriendlyString(this Protocol protocol)
        {
            // Protocols with no entry, such as OpenVPN160 or PPTP, give null.
            return ProtocolFriendlyStrings.ContainsKey(protocol) ? ProtocolFriendlyStrings[protocol] : null;
        }
        public static Protocol FromString(string protocol)
        {
            // The match is exact and case-sensitive; null, empty or unknown text gives Unset.
            // Because the three Chameleon members share "Chameleon", that text comes back as
            // whichever of them the dictionary yields first, so the three cannot all survive a
            // round trip through ToFriendlyString.
            return string.IsNullOrEmpty(protocol) || !ProtocolFriendlyStrings.Any(kvp => kvp.Value == protocol) ? Protocol.Unset : ProtocolFriendlyStrings.First(kvp => kvp.Value == protocol).Key;
        }


        public static string ToAnalyticsOpenVpnEncryptionLevel(this Protocol protocol)
        {
            return protocol == Protocol.OpenVPN256 ? "256" : null;
        }

      public static int GetDefaultPort(this Protocol protocol)
        {
            DefaultPortsDictionary defaultPorts = Catel.IoC.ServiceLocator.Default.ResolveType<IVpnAppConfigEntries>().DefaultPorts;
            // A missing ports dictionary or a protocol without an entry gives 0.
            return defaultPorts != null && defaultPorts.ContainsKey(protocol) ? defaultPorts[protocol] : 0;
        }
    }

    public class ProtocolEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A value that is not a Protocol is written as "Unset".
            writer.WriteValue((value as Protocol?)?.GetEnumDescription() ?? "Unset");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return (reader?.Value as string).GetValueFromDescriptionOrDefault(Protocol.Unset);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }
    }
}
