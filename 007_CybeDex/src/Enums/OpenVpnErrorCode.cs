using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// Codes in the 6000s. Gaps such as 6006, 6007 and 6009 are unused here, so lookups must not
	/// assume the values are contiguous.
	/// </summary>
	public enum OpenVpnErrorCode
	{
		[EnumMember]
		UnknownError = -1,
		[EnumMember]
		Success = 0,
		[EnumMember]
		OpenVPNPropertyFileReadError = 6000,
		[EnumMember]
		CertificateError = 6001,
		[EnumMember]
		ManagementPortAlreadyUsed = 6002,
		[EnumMember]
		AuthenticationFailure = 6003,
		[EnumMember]
		NoAvailableTAPAdapter = 6004,
		[EnumMember]
		SocketTimeout = 6005,
		[EnumMember]
		RouteAdditionFailure = 6008,
		[EnumMember]
		SlowBandwidth = 6010,
		[EnumMember]
		TLSKeyNegotiationTimeout = 6011,
		[EnumMember]
		IPRefreshOrTAPDriverFailure = 6012,
		[EnumMember]
		InternetUnreachable = 6013,
		[EnumMember]
		ProcessCreationFailure = 6014,
		[EnumMember]
		ManagementSocketCreationFailure = 6015,
		[EnumMember]
		OmiSocketReadError = 6017,
		[EnumMember]
		OmiMessageQueueError = 6018,
		[EnumMember]
		OmiAuthReadFailure = 6019,
		[EnumMember]
		ServerInactivityTimeout = 6021,
		[EnumMember]
		NoInstalledTAPAdapters = 6022,
		[EnumMember]
		InitializationCompletedWithErrors = 6023,
		[EnumMember]
		TLSKeyNegotiationFailed = 6024,
		[EnumMember]
		TLSKeySyncError = 6025,
		[EnumMember]
		OMIServerClosedConnection = 6027,
		[EnumMember]
		ProxyPortFailure = 6028
	}
}
