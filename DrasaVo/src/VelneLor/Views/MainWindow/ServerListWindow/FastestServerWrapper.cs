/*
 * Subclasses PingServerWrapper without adding members, passing the given VPNServer straight to the
 * base constructor.
 */
namespace VelneLor.Views.MainWindow.ServerListWindow
{
    using CybeDex;

    public class FastestServerWrapper : PingServerWrapper
    {
        public FastestServerWrapper(VPNServer vpnServer) : base(vpnServer)
        {

        }
    }
}
