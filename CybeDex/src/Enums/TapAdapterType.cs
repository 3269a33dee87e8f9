using System.Runtime.Serialization;

namespace CybeDex.Enums
{
	/// <summary>
	/// Selects which TAP driver's hardware id and inf are used.
	/// </summary>
	[DataContract]
	public enum TapAdapterType
	{
		[EnumMember]
		TAP_Windows,
		[EnumMember]
		TAP_VelneLor,
		// Other names the client and the TAP installer use.
		BuiltInWindows = TAP_Windows,
		VelneLorTAP = TAP_VelneLor,
		Velnelor = TAP_VelneLor
	}
}
