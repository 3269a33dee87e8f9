/*
 * Builds a TAP interface manager from a description prefix, hardware id and inf path.
 */
namespace CybeDex
{
	public interface IOpenVPNInterfaceManagerFactory
	{
		IOpenVPNInterfaceManager Create(string descPrefix, string hardwareId, string infPath);
	}
}
