using System;
using System.Configuration;
using System.IO;
using CalroNor;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex
{
	/// <summary>
	/// The names, paths and default ports of the tunnels. Each comes from the appSettings key of
	/// its name (a default port from "DefaultPort" plus the protocol, e.g. DefaultPortOpenVPN256),
	/// else from the defaults here, next to the installed binaries and the service's logs.
	/// </summary>
	public class VpnAppConfigEntries : IVpnAppConfigEntries
	{
		private static readonly string LogFolder = Path.GetDirectoryName(VelneLorCommon.ServiceLogPath);

		public string RasConnectionName => Setting(nameof(RasConnectionName), "VelneLor");
		public string OpenVpnProcessName => Setting(nameof(OpenVpnProcessName), "openvpn");
		public string OpenVpnCertFilePath => Setting(nameof(OpenVpnCertFilePath), Path.Combine(VelneLorCommon.ApplicationAssemblyPath, "OpenVPN", "ca.crt"));
		public string OpenVpnAppPath => Setting(nameof(OpenVpnAppPath), Path.Combine(VelneLorCommon.ApplicationAssemblyPath, "OpenVPN", "openvpn.exe"));
		public int OpenVpnManagementPort => DefaultPort(nameof(OpenVpnManagementPort), 7505);

		public DefaultPortsDictionary DefaultPorts => new DefaultPortsDictionary
		{
			{ Protocol.OpenVPN256, DefaultPort("DefaultPortOpenVPN256", 1194) },
			{ Protocol.OpenVPN160, DefaultPort("DefaultPortOpenVPN160", 1194) },
			{ Protocol.Chameleon, DefaultPort("DefaultPortChameleon", 443) },
			{ Protocol.Chameleon2, DefaultPort("DefaultPortChameleon2", 443) },
			{ Protocol.Chameleon3, DefaultPort("DefaultPortChameleon3", 443) },
			{ Protocol.IKEv2, DefaultPort("DefaultPortIKEv2", 500) },
			{ Protocol.WireGuard, DefaultPort("DefaultPortWireGuard", 51820) }
		};

		/// <summary>
		/// The driver of the selected adapter type: its description prefix, hardware id and inf.
		/// </summary>
		public string TapDescriptionPrefix => TapAdapterType == TapAdapterType.TAP_Windows ? "TAP-Windows" : "TAP-VelneLor";
		public string TapHardwareId => TapAdapterType == TapAdapterType.TAP_Windows ? "tap0901" : "tapvelnelor";
		public string TapInfPath => TapAdapterType == TapAdapterType.TAP_Windows ? "./OpenVPN/driver/OemVista.inf" : "./OpenVPN/driver/OemWin2k.inf";
		public TapAdapterType TapAdapterType { get; set; } = TapAdapterType.TAP_VelneLor;

		public string WireGuardServiceName => Setting(nameof(WireGuardServiceName), WireGuardConstants.ShortName);
		public string WireGuardLogFile => Setting(nameof(WireGuardLogFile), Path.Combine(LogFolder, "WireGuard.log"));
		public string WireGuardConfigFile => Setting(nameof(WireGuardConfigFile), Path.Combine(Path.GetDirectoryName(LogFolder), "VelneLorWireGuard.conf"));

		/// <summary>
		/// An environment variable of the key's name comes before the appSettings entry.
		/// </summary>
		private static string Setting(string key, string defaultValue)
		{
			var value = Environment.GetEnvironmentVariable(key) ?? ConfigurationManager.AppSettings[key];
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		private static int DefaultPort(string key, int defaultPort)
		{
			return int.TryParse(Setting(key, null), out var port) ? port : defaultPort;
		}
	}
}
