/*
 * Settable integers for MTU, log verbosity, route delay and TLS timeout.
 */
namespace CybeDex
{
	public interface IOpenVpnCommandLineConfig
	{
		int SelectedMtu { get; set; }
		int SelectedOpenVpnLogVerbosityLevel { get; set; }
		int SelectedRouteDelay { get; set; }
		int SelectedTlsTimeout { get; set; }
	}
}
