/*
 * Declares one asynchronous Execute operation whose task completes with a bool.
 */
using System.Threading.Tasks;

namespace WelleRo.TeltaLix
{
    public interface IExecutable
    {
        Task<bool> Execute();
    }
}
