using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// OptimizingMtu is a state of its own, separate from the connect sequence.
	/// </summary>
	[DataContract]
	public enum ConnectionStatus
	{
		[EnumMember]
		Disconnected,
		[EnumMember]
		Preconnecting,
		[EnumMember]
		Connecting,
		[EnumMember]
		Disconnecting,
		[EnumMember]
		Connected,
		[EnumMember]
		OptimizingMtu
	}
}
