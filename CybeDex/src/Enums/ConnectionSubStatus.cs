/*
 * Lists the finer steps of a connection, which take implicit ordinals counting up from 0.
 */
using System;
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// Undefined is last, used when no finer state applies.
	/// </summary>
	[Serializable]
	public enum ConnectionSubStatus
	{
		[EnumMember]
		Connecting,
		[EnumMember]
		Authenticating,
		[EnumMember]
		Configuring,
		[EnumMember]
		Connected,
		[EnumMember]
		Disconnecting,
		[EnumMember]
		Disconnected,
		[EnumMember]
		Undefined,
		[EnumMember]
		Restoring,
		[EnumMember]
		ChameleonReady_Handshaking_RequestingCredentials,
		[EnumMember]
		ChameleonReady_Handshaking_CredentialsVerified,
		/// <summary>
		/// Shares value 6 with Undefined, so the two names cannot be told apart once set.
		/// </summary>
		Uninitialized = Undefined
	}
}
