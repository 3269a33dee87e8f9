namespace CybeDex.Enums
{
	/// <summary>
	/// How far a connection attempt came, as analytics records it. The stages of an attempt come
	/// in order, so a later stage compares greater; the ends that are no stage follow them.
	/// </summary>
	public enum ConnectionAnalyticsResults
	{
		Preconnection,
		Connecting,
		FastestServerCalculated,
		ConnectionRequestSent,
		ConnectionRequestAccepted,
		SettingUpTunnel,
		ConnectionEstablished,
		ConnectionResultConfirmed,
		ValidatedConnection,
		FastestServerCalculationFailed,
		Blocked,
		ConnectionCanceled,
		UserCancelled
	}
}
