namespace CybeDex.Enums
{
	/// <summary>
	/// Why a tunnel ended, as analytics records it. Unknown means no cause is known yet.
	/// </summary>
	public enum ConnectionTerminationAnalyticsReasons
	{
		Unknown,
		UserInitiated,
		UserRequested,
		BadAuthentication,
		NetworkChange,
		RemoteDisconnection,
		ProcessCrashed,
		PowerStateChange,
		RasManDown,
		UnexpectedOtherReason,
		NormalDisconnect,
		LinkFailure,
		VestigialKill,
		PowerChange = PowerStateChange
	}
}
