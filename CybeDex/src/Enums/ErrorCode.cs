using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// Negative values mean failure without a RAS cause. Ranges group the source: 1 to 4 local,
	/// 1000s RAS API, 2000s interface, 3000s protocol.
	/// </summary>
	[DataContract]
	public enum ErrorCode
	{
		[EnumMember]
		AlreadyConnected = -2,
		[EnumMember]
		UnknownError = -1,
		[EnumMember]
		Success = 0,
		[EnumMember]
		RASLibNotLoaded = 1,
		[EnumMember]
		NullConnectionHandle = 2,
		[EnumMember]
		NonNullConnectionHandle = 3,
		[EnumMember]
		StateError = 4,
		[EnumMember]
		RASAPIInvalidName = 1000,
		[EnumMember]
		RASAPIError = 1001,
		[EnumMember]
		NullCInterface = 2000,
		[EnumMember]
		UnknownProtocol = 3000,
		/// <summary>
		/// 8192 sits outside the error ranges and marks a connected result.
		/// </summary>
		[EnumMember]
		Connected = 8192,
		/// <summary>
		/// Past every code; marks a result that no call has set yet.
		/// </summary>
		[EnumMember]
		EndOfEnumValueSentinel
	}
}
