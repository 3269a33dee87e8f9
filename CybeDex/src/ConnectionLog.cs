/*
 * Holds the recent connection log entries in a bounded ObservableCollection and appends every
 * accepted entry to a file. Every Add overload and Merge funnel into AddEntries, which is where
 * Enabled, trimming, the file write and OnConnectionLogUpdate happen. One lock guards the buffer;
 * readers take snapshots under it, and both events are raised after it is released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CybeDex.Classes;

namespace CybeDex
{
	/// <summary>
	/// Keeps the latest entries in memory, at most MaximumConnectionLogBufferLength of them, and
	/// appends each to its file. While not Enabled it takes no entries.
	/// </summary>
	public class ConnectionLog : IConnectionLog
	{
		/// <summary>
		/// Guards ConnectionLogBuffer for every read and write in this class; the file append runs
		/// under it too, so two writers cannot interleave lines.
		/// </summary>
		private readonly object _lock = new object();

		public ConnectionLog() : this(VelneLorCommon.ConnectionLogPath)
		{
		}

		public ConnectionLog(string filename)
		{
			Filename = filename;
		}

		public event ConnectionLogUpdateHandler OnConnectionLogUpdate;
		public event ConnectionLogClearedHandler OnConnectionLogCleared;

		public ObservableCollection<ConnectionLogEntry> ConnectionLogBuffer { get; } = new ObservableCollection<ConnectionLogEntry>();
		public int MaximumConnectionLogBufferLength { get; set; } = 500;
		public string Filename { get; }
		public bool Enabled { get; set; } = true;

		public int Count
		{
			get { lock (_lock) return ConnectionLogBuffer.Count; }
		}

		public bool IsReadOnly => false;

		public void Add(ConnectionLogEvent connectionLogEvent)
		{
			Add(connectionLogEvent, null);
		}

		public void Add(ConnectionLogEvent connectionLogEvent, string data)
		{
			Add(new ConnectionLogEntry(connectionLogEvent, data));
		}

		public void Add(ConnectionLogEntry item)
		{
			AddEntries(new[] { item });
		}

		/// <summary>
		/// Takes the entries of the other log that this one lacks, oldest first.
		/// </summary>
		public void Merge(IConnectionLog connectionLog)
		{
			List<ConnectionLogEntry> missing;
			lock (_lock)
			{
				// Contains relies on ConnectionLogEntry.Equals, so an entry counts as present only
				// when its timestamp, event and data all match; the other log's enumerator hands
				// over a snapshot taken under its own lock.
				missing = connectionLog.Where(entry => !ConnectionLogBuffer.Contains(entry)).OrderBy(entry => entry.Timestamp).ToList();
			}
			AddEntries(missing);
		}

		public void Clear()
		{
			lock (_lock)
			{
				ConnectionLogBuffer.Clear();
			}
			OnConnectionLogCleared?.Invoke();
		}

		public bool Contains(ConnectionLogEntry item)
		{
			lock (_lock) return ConnectionLogBuffer.Contains(item);
		}

		public void CopyTo(ConnectionLogEntry[] array, int arrayIndex)
		{
			lock (_lock) ConnectionLogBuffer.CopyTo(array, arrayIndex);
		}

		public bool Remove(ConnectionLogEntry item)
		{
			lock (_lock) return ConnectionLogBuffer.Remove(item);
		}

		public IEnumerator<ConnectionLogEntry> GetEnumerator()
		{
			// Enumerates a copy, so callers can iterate while other threads add or trim without
			// the collection changing under them.
			lock (_lock) return ConnectionLogBuffer.ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private void AddEntries(IList<ConnectionLogEntry> entries)
		{
			if (!Enabled || entries.Count == 0)
			{
				return;
			}

			lock (_lock)
			{
				foreach (var entry in entries)
				{
					ConnectionLogBuffer.Add(entry);
				}
				// Trims from the front after adding: with a maximum of 500 and 499 entries held,
				// adding three gives 502 and removes the two oldest.
				while (ConnectionLogBuffer.Count > MaximumConnectionLogBufferLength)
				{
					ConnectionLogBuffer.RemoveAt(0);
				}

				Directory.CreateDirectory(Path.GetDirectoryName(Filename));
				// Writes every entry of the batch, including any just trimmed from memory, so the
				// file keeps more history than the buffer.
				File.AppendAllLines(Filename, entries.Select(entry => entry.ToString()));
			}

			// Raised outside the lock so a handler may read this log without deadlocking.
			OnConnectionLogUpdate?.Invoke(this, new ConnectionLogUpdateArgs { ConnectionLogEntries = entries.ToList() });
		}
	}
}
