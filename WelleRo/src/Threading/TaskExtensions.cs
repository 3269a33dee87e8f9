using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelleRo.Threading
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Enforces a given timeout onto the given task.
        /// </summary>
        /// <exception cref="TimeoutException">Will be thrown if the given timeout expires before the task finished.</exception>
        /// <exception cref="TaskCanceledException">Will be thrown if the timeout wasn't reached but the task was canceled.</exception>
        public static async Task WithTimeout(this Task task, TimeSpan timeout, CancellationToken token = default(CancellationToken))
        {
            using (var to = new Deadline(timeout))
            {
                // Disposing the deadline stops its timer once the wait ends either way.
                await to.Await(task, token);
            }
        }

        /// <summary>
        /// Enforces a given timeout onto the given task.
        /// </summary>
        /// <exception cref="TimeoutException">Will be thrown if the given timeout expires before the task finished.</exception>
        /// <exception cref="TaskCanceledException">Will be thrown if the timeout wasn't reached but the task was canceled.</exception>
        public static Task WithTimeout(this Task task, Deadline timeout, CancellationToken token = default(CancellationToken))
        {
            if (timeout == null)
            {
                throw new ArgumentNullException(nameof(timeout));
            }

            return timeout.Await(task, token);
        }

        /// <summary>
        /// Enforces a given timeout onto the given task.
        /// </summary>
        /// <exception cref="TimeoutException">Will be thrown if the given timeout expires before the task finished.</exception>
        /// <exception cref="TaskCanceledException">Will be thrown if the timeout wasn't reached but the task was canceled.</exception>
        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout, CancellationToken token = default(CancellationToken))
        {
            // Waits on the timeout first, then awaits the task itself to get its value or rethrow
            // its exception.
            await ((Task)task).WithTimeout(timeout, token);
            return await task;
        }

        /// <summary>
        /// Enforces a given timeout onto the given task.
        /// </summary>
        /// <exception cref="TimeoutException">Will be thrown if the given timeout expires before the task finished.</exception>
        /// <exception cref="TaskCanceledException">Will be thrown if the timeout wasn't reached but the task was canceled.</exception>
        public static async Task<T> WithTimeout<T>(this Task<T> task, Deadline timeout, CancellationToken token = default(CancellationToken))
        {
            await ((Task)task).WithTimeout(timeout, token);
            return await task;
        }   
    }
}
