using System;
using System.Runtime.Serialization;
using WelleRo.Utilities;

namespace CybeDex
{
	/// <summary>
	/// One line of the connection log: when, what, and any detail.
	/// </summary>
	[Serializable]
	[DataContract]
	public class ConnectionLogEntry : IEquatable<ConnectionLogEntry>
	{
		public ConnectionLogEntry(ConnectionLogEvent connectionLogEvent, string data = null)
		{
			Timestamp = DateTime.Now;
			Event = connectionLogEvent;
			Data = data;
		}

		[DataMember]
		public DateTime Timestamp { get; set; }

		[DataMember]
		public ConnectionLogEvent Event { get; set; }

		[DataMember]
		public string Data { get; set; }

		public bool Equals(ConnectionLogEntry other)
		{
			return other != null && Timestamp == other.Timestamp && Event == other.Event && Data == other.Data;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ConnectionLogEntry);
		}

		public override int GetHashCode()
		{
			return Timestamp.GetHashCode() ^ (int)Event;
		}

		/// <summary>
		/// The event reads as its description where it has one, e.g. "Connection Start".
		/// </summary>
		public override string ToString()
		{
			return string.IsNullOrEmpty(Data)
				? $"{Timestamp:yyyy-MM-dd HH:mm:ss} {Event.GetEnumDescription()}"
				: $"{Timestamp:yyyy-MM-dd HH:mm:ss} {Event.GetEnumDescription()}: {Data}";
		}
	}
}
