/*
 * Handler signature and event args that carry a list of connection-log entries to subscribers.
 */
using System;
using System.Collections.Generic;

namespace CybeDex
{
	public delegate void ConnectionLogUpdateHandler(object sender, ConnectionLogUpdateArgs e);

	public class ConnectionLogUpdateArgs : EventArgs
	{
		public List<ConnectionLogEntry> ConnectionLogEntries;
	}
}
