using System.Threading;
using System.Threading.Tasks;

namespace WelleRo.Threading
{
    /// <summary>
    /// A wait whose length is up to the implementation, such as a growing back-off.
    /// </summary>
    public interface IBackoffTimer
    {
        Task WaitOneAsync(CancellationToken token);
    }
}
