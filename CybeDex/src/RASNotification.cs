/// <summary>
/// Notification flags; All (15) combines 1, 2, 4 and 8, and ConnectionState (3) equals
/// Connection|Disconnection.
/// </summary>
public enum RASNotification
{
	Connection = 1,
	Disconnection,
	BandwidthAdded = 4,
	BandwidthRemoved = 8,
	ConnectionState = 3,
	All = 15
}
