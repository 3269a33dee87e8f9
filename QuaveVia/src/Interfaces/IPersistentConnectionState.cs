/*
 * Declares asynchronous set, reset and update steps for connection state, plus a conditional event
 * send.
 */
using CybeDex;
using CybeDex.Interfaces;
using System;
using System.Threading.Tasks;
using QuaveVia.Classes;

namespace QuaveVia.Interfaces
{
    public interface IPersistentConnectionState
    {
        Task Set();
        Task Reset();
        /// <summary>
        /// connectingEnd is nullable and both messages default to null, so callers may omit them.
        /// </summary>
        Task Update(IConnection connection, IVpnConnector connector, DateTime connectingStart, DateTime? connectingEnd, string resultMessage = null, string debugMessage = null);
        Task SendMixPanelEventIfValid();
    }
}
