/*
 * General VPN error codes: UnknownError is -1, Success follows it at 0, and the specific failures
 * sit at 6050–6054.
 */
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	public enum GeneralVpnErrorCode
	{
		[EnumMember]
		UnknownError = -1,
		[EnumMember]
		Success,
		[EnumMember]
		ApiCheckFailure = 6050,
		[EnumMember]
		FailedToFindFastestServer = 6051,
		[EnumMember]
		PowerStateChange = 6052,
		[EnumMember]
		TimeoutError = 6053,
		[EnumMember]
		NetworkError = 6054,
		// Other names the client and connectors use for the members above.
		ErrorSuccess = Success,
		FailureApiCheck = ApiCheckFailure,
		FailureFastestServer = FailedToFindFastestServer,
		FailurePowerStateChange = PowerStateChange,
		/// <summary>
		/// ConnectivityLostWhileConnected shares 6054 with NetworkError, so the two names compare
		/// equal.
		/// </summary>
		ConnectivityLostWhileConnected = NetworkError
	}
}
