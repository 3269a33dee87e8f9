/*
 * Enumerates two account events: login and logout.
 */
namespace IPC.Messages.Account
{
    public enum LoginEvent
    {
        Login,
        Logout,
    }
}
