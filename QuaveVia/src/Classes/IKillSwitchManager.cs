/*
 * Declares enabling with a set of IP strings to allow, disabling, a LAN-traffic toggle, and an
 * event carrying state-change arguments; killSwitchModeChanged defaults to false.
 */
using CybeDex.Classes;
using CybeDex.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using QuaveVia.Interfaces;

namespace QuaveVia.Classes
{
    public interface IKillSwitchManager
    {
        void Enable(IEnumerable<string> ipsToAllow, bool killSwitchModeChanged = false);
        void Disable();
        void ManageLanTraffic(bool allowLanTraffic);
        event EventHandler<KillSwitchStateChangedEventArgs> KillSwitchStateChangedEvent;
    }
}
