/*
 * Declares picking one IVpnServer from a hub list and a server list, given a connection id and
 * protocol.
 */
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using System.Collections.Generic;

namespace QuaveVia
{
    public interface IFastestServerCalculator
    {
        IVpnServer GetFastestServer(List<IVpnServer> ServerHubs, List<IVpnServer> Servers, int ConnectionId, Protocol protocol);
    }
}
