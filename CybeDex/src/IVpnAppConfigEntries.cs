/*
 * Read-only VPN settings: RAS connection name, OpenVPN paths and ports, TAP adapter identity, and
 * WireGuard service and file names; only TapAdapterType can be set.
 */
using CybeDex.Enums;

namespace CybeDex
{
	public interface IVpnAppConfigEntries
	{
		string RasConnectionName { get; }
		string OpenVpnProcessName { get; }
		string OpenVpnCertFilePath { get; }
		string OpenVpnAppPath { get; }
		/// <summary>
		/// The port of openvpn's management interface on 127.0.0.1.
		/// </summary>
		int OpenVpnManagementPort { get; }
		DefaultPortsDictionary DefaultPorts { get; }
		string TapDescriptionPrefix { get; }
		string TapHardwareId { get; }
		string TapInfPath { get; }
		TapAdapterType TapAdapterType { get; set; }
		string WireGuardServiceName { get; }
		string WireGuardLogFile { get; }
		string WireGuardConfigFile { get; }
	}
}
