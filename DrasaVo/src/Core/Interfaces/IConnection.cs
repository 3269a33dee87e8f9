/*
 * Describes a live connection: its server, protocol and start time.
 */
using CybeDex.Enums;
using System;

namespace DrasaVo.Core.Interfaces
{
    public interface IConnection
    {

        IServer ConnectedServer { get; }

        Protocol Protocol { get; }

        DateTime StartTime { get; }

    }
}
