/*
 * Lists the events a connection log can record, from service and application start or stop through
 * logon, connection and kill-switch changes. Most members have a Description that holds their
 * display text. The names at the end are aliases that add no new values.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CybeDex
{
	/// <summary>
	/// Only the first block of members carries EnumMember, so the aliases appear in data contracts
	/// only under the names of the members whose values they share.
	/// </summary>
	[DataContract]
	public enum ConnectionLogEvent
	{
		[Description("Service Start")][EnumMember]
		ServiceStart,
		[Description("Service Stop")][EnumMember]
		ServiceStop,
		[Description("Application Start")][EnumMember]
		ApplicationStart,
		[Description("Application Stop")][EnumMember]
		ApplicationStop,
		[Description("Log On")][EnumMember]
		LogOn,
		[Description("Log Off")][EnumMember]
		LogOff,
		[Description("Log On Success")][EnumMember]
		LogOnSuccess,
		[Description("Log On Failure")][EnumMember]
		LogOnFailure,
		[Description("Connection Start")][EnumMember]
		ConnectionStart,
		[EnumMember]
		Connecting,
		[EnumMember]
		Connected,
		[Description("Connection Failed")][EnumMember]
		ConnectionFailed,
		[EnumMember]
		Disconnect,
		[Description("Application Error")][EnumMember]
		ApplicationError,
		[Description("Server Error")][EnumMember]
		ServerError,
		[Description("Activating Kill Switch in system mode")][EnumMember]
		ActivatingKillSwitchSystemMode,
		[Description("Activating Kill Switch in application mode")][EnumMember]
		ActivatingKillSwitchApplicationMode,
		[Description("Deactivating Kill Switch in system mode")][EnumMember]
		DeactivatingKillSwitchSystemMode,
		[Description("Deactivating Kill Switch in application mode")][EnumMember]
		DeactivatingKillSwitchApplicationMode,
		[Description("Network topology change detected")][EnumMember]
		NetworkTopologyChanged,
		/// <summary>
		/// Unknown is the last distinct value (20): ServiceStart is 0, and each member after it
		/// adds one.
		/// </summary>
		[EnumMember]
		Unknown,
		// Other names the service uses for the members above.
		[Description("Service Start")]
		ServiceAppStarted = ServiceStart,
		[Description("Service Stop")]
		ServiceAppStopped = ServiceStop,
		[Description("Connection Start")]
		ConnectionRequestSent = ConnectionStart,
		/// <summary>
		/// TunnelEstablished and ConnectionEnded have no Description, like Connected (10) and
		/// Disconnect (12), which they equal, so a Description lookup finds none on them.
		/// </summary>
		TunnelEstablished = Connected,
		[Description("Connection Failed")]
		ConnectionError = ConnectionFailed,
		ConnectionEnded = Disconnect,
		[Description("Network topology change detected")]
		TopologyChange = NetworkTopologyChanged
	}
}
