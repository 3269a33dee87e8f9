/*
 * Declares two contracts: one reports connection status, exposes a communicator and raises connect
 * and connection-loss events; the other sends state messages asynchronously.
 */
using System;
using System.Threading.Tasks;
using JaltaVan.Channels;
using JaltaVan.Messaging.Messages;

#pragma warning disable RCS1084

namespace IPC
{
	public interface IIpcManager
	{
		bool IsConnected { get; }

		ICommunicator Communicator { get; }

		event Action Connected;

		event Action ConnectionLost;
	}

	public interface IIpcStateManager
	{
		Task SendStateAsync(JaltaVan.Messaging.Messages.StateMessage msg);
	}
}
