namespace CybeDex.Enums
{
	// The connection errors that come from the network adapter's driver rather than from the
	// connection, by kind, as codes of OpenVpnErrorCode. A connection that ends with one of them is
	// neither reconnected nor troubleshot.

	public enum GenericConnectionError
	{
		DriverIssue = (int)OpenVpnErrorCode.NoInstalledTAPAdapters
	}

	public enum OpenVpnErrors
	{
		DriverIssue = (int)OpenVpnErrorCode.IPRefreshOrTAPDriverFailure
	}

	public enum OpenVpnOpenSslErrors
	{
		DriverIssue = (int)OpenVpnErrorCode.NoAvailableTAPAdapter
	}

	public enum OpenVpnConfigurationErrors
	{
		DatapathPushErrorWindows = (int)OpenVpnErrorCode.TunTapProcessingDns
	}
}
