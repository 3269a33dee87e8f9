/*
 * Maps OpenVPN connection failures to fixed numeric codes, mostly in the 6000s, with -1 for
 * unknown and 0 for success. Two members borrow their values from GeneralVpnErrorCode, and the
 * trailing names are aliases, so several names resolve to one number.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// Codes in the 6000s. Gaps such as 6006, 6007 and 6009 are unused here, so lookups must not
	/// assume the values are contiguous.
	/// </summary>
	public enum OpenVpnErrorCode
	{
		/// <summary>
		/// Negative, so it stays apart from success at 0 and from the 6000s block.
		/// </summary>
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
		/// <summary>
		/// No member holds 6006 or 6007, so casting either number gives a value with no name.
		/// </summary>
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
		ProxyPortFailure = 6028,
		[EnumMember]
		TunTapProcessingDns = 6029,
		[EnumMember]
		AdapterReset = 6030,
		[EnumMember]
		NetworkUnreachableDuringStart = 6031,
		[EnumMember]
		ExitWithErrorDuringStart = 6032,
		[EnumMember]
		ProcessCrashed = 6033,
		[EnumMember]
		StartupTimeout = 6034,
		/// <summary>
		/// Parsing these lowercase names case-sensitively needs the exact casing shown.
		/// </summary>
		[EnumMember]
		cmdQueueOverflow = 6035,
		[EnumMember]
		socketError = 6036,
		[EnumMember]
		udpSocket = 6037,
		[EnumMember]
		wintunInitFailed = 6038,
		[EnumMember]
		ServerDoesNotSupportLZO = 6039,
		[EnumMember]
		connectionLost = 6040,
		/// <summary>
		/// The service reports these with the general codes of the same numbers.
		/// </summary>
		[EnumMember]
		VERIFICATION_FAILED = (int)GeneralVpnErrorCode.ApiCheckFailure,
		/// <summary>
		/// Takes 6051 through the cast, which lies past this enum's own 6000 to 6040 block.
		/// </summary>
		[EnumMember]
		FASTEST_SERVER_CALCULATION_FAILED = (int)GeneralVpnErrorCode.FailedToFindFastestServer,
		// Other names the client, service and connectors use for the members above.
		PropertyFileNotFound = OpenVPNPropertyFileReadError,
		CertificateExpired = CertificateError,
		AuthFailed = AuthenticationFailure,
		TunTapAlreadyInUse = NoAvailableTAPAdapter,
		RouteAdditionFailed = RouteAdditionFailure,
		BandwidthLimitExceeded = SlowBandwidth,
		TunTapNotWorking = IPRefreshOrTAPDriverFailure,
		/// <summary>
		/// A second alias of 6012, so ToString on that value may return any name that shares it.
		/// </summary>
		ReadTunFailed = IPRefreshOrTAPDriverFailure,
		CannotReachInternet = InternetUnreachable,
		PROCESS_CREATION_FAILED = ProcessCreationFailure,
		/// <summary>
		/// Also 6014, like PROCESS_CREATION_FAILED above, so parsing either name gives the same
		/// value.
		/// </summary>
		FailedToStart = ProcessCreationFailure,
		PingTimeout = ServerInactivityTimeout,
		TapAdapterNotFound = NoInstalledTAPAdapters
	}
}
