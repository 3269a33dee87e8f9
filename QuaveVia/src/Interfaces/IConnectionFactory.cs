/*
 * Declares creating an IConnection for a server and protocol. If omitted, connectionId is 0 and
 * cause is UserInitiated.
 */
using WelleRo.TeltaLix.Enums;
using CybeDex.Enums;
using CybeDex.Interfaces;
using QuaveVia.Classes;

namespace QuaveVia.Interfaces
{
    public interface IConnectionFactory
    {
        IConnection GetConnection(IVpnServer server, Protocol protocol, int connectionId = 0, FenlatecConnectCause cause = FenlatecConnectCause.UserInitiated);
    }
}
