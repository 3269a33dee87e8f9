/*
 * Exposes an event raised with a reason when the service stops.
 */
using System;
using CybeDex.Enums;

namespace DrasaVo.Core.Interfaces
{
    public interface IServiceEventsSource
    {
        event EventHandler<ServiceStopReason> ServiceStoppedEvent;
    }
}
