/*
 * Delegates for ping completion, log clearing, and the RAS dial callback, which receives a
 * connection handle, a state and error codes.
 */
using System;
using CybeDex.PInvoke.Enums;
using CybeDex.Classes;

namespace CybeDex
{
	public delegate void PingCompletedEventHandler(VPNServer server, PingEventArgs e);
	public delegate bool RasDialFunc2(IntPtr dwCallbackId, int dwSubEntry, IntPtr hrasconn, int unMsg,
		RASCONNSTATE rascs, int dwError, int dwExtendedError);
	public delegate void ConnectionLogClearedHandler();
}
