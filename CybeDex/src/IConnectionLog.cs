/*
 * Contract for a connection log that is itself a collection of entries, exposes an observable
 * buffer with a settable maximum length, and raises events on update and clear.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CybeDex
{
	public interface IConnectionLog : ICollection<ConnectionLogEntry>, IEnumerable<ConnectionLogEntry>, System.Collections.IEnumerable
	{
		event ConnectionLogUpdateHandler OnConnectionLogUpdate;
		event ConnectionLogClearedHandler OnConnectionLogCleared;

		ObservableCollection<ConnectionLogEntry> ConnectionLogBuffer { get; }
		int MaximumConnectionLogBufferLength { get; set; }
		string Filename { get; }
		bool Enabled { get; set; }

		void Merge(IConnectionLog connectionLog);
		/// <summary>
		/// These Add overloads take an event, and optionally data text, alongside ICollection's Add
		/// of a whole entry.
		/// </summary>
		void Add(ConnectionLogEvent connectionLogEvent);
		void Add(ConnectionLogEvent connectionLogEvent, string data);
	}
}
