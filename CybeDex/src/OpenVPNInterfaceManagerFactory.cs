namespace CybeDex
{
	/// <summary>
	/// Builds an <see cref="OpenVPNInterfaceManager"/> for one adapter.
	/// </summary>
	public class OpenVPNInterfaceManagerFactory : IOpenVPNInterfaceManagerFactory
	{
		public IOpenVPNInterfaceManager Create(string descPrefix, string hardwareId, string infPath)
		{
			return new OpenVPNInterfaceManager(descPrefix, hardwareId, infPath);
		}
	}
}
