/*
 * Serializable data-contract reasons that a connection ended or did not start, including Success
 * and UserInitiated. Values run from 0 for UnknownError to 16 for ServiceError, in declaration
 * order. The trailing names are aliases that add no values.
 */
using System;
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	[Serializable]
	[DataContract]
	public enum ConnectionErrorType
	{
		[DataMember][EnumMember] UnknownError,
		[DataMember][EnumMember] AuthenticationFailure,
		[DataMember][EnumMember] ServerUnreachable,
		[DataMember][EnumMember] NetworkError,
		[DataMember][EnumMember] Success,
		[DataMember][EnumMember] AlreadyConnected,
		[DataMember][EnumMember] RemoteDisconnect,
		[DataMember][EnumMember] UserInitiated,
		[DataMember][EnumMember] LocalProcessError,
		[DataMember][EnumMember] PowerStateError,
		[DataMember][EnumMember] LockedUpdateBilling,
		[DataMember][EnumMember] LockedOther,
		[DataMember][EnumMember] InvalidCredentials,
		[DataMember][EnumMember] WireGuardMissingTunnelDll,
		[DataMember][EnumMember] WireGuardWintunNotInstalled,
		[DataMember][EnumMember] WireGuardMissingWireGuardNT,
		[DataMember][EnumMember] ServiceError,
		// Other names the client and service use for the members above.
		Auth = AuthenticationFailure,
		/// <summary>
		/// Auth, Authentication and AuthenticationFailure all equal 1, and UnpaidUsage equals
		/// LockedUpdateBilling (10); InvalidCredentials (12) stays a separate value from
		/// AuthenticationFailure.
		/// </summary>
		Authentication = AuthenticationFailure,
		PowerState = PowerStateError,
		UnpaidUsage = LockedUpdateBilling,
		AccountLocked = LockedOther
	}
}
