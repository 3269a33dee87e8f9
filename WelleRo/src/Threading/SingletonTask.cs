/*
 * Lets many callers share one run of an async operation: Execute starts the operation only when no
 * run is pending and otherwise hands back the task already in flight. The non-generic class wraps
 * a Func<Task> as a Task<object> that returns null and delegates to the generic class.
 */
using System;
using System.Threading.Tasks;

namespace WelleRo.Threading
{
    public class SingletonTask
    {
        public SingletonTask(Func<Task> operation)
        {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
            _innerSingletonTask = new SingletonTask<object>(ExecuteWrapper);
        }

        public bool IsRunning => _innerSingletonTask.IsRunning;

        public async Task Execute()
        {
            await _innerSingletonTask.Execute().ConfigureAwait(false);
        }

        private async Task<object> ExecuteWrapper()
        {
            await _operation().ConfigureAwait(false);
            return null;
        }

        private readonly SingletonTask<object> _innerSingletonTask;
        private readonly Func<Task> _operation;
    }

    public class SingletonTask<T>
    {
        private readonly Func<Task<T>> _operation;
        private Task<T> _executingTask;
        private readonly object _syncObject = new object();

        public SingletonTask(Func<Task<T>> operation)
        {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        }

        public bool IsRunning
        {
            get
            {
                lock (_syncObject)
                {
                    // A null task counts as not running, so the first call and any call after
                    // completion start a new run.
                    return !(_executingTask?.IsCompleted ?? true);
                }
            }
        }

        public Task<T> Execute()
        {
            lock (_syncObject)
            {
                if (!IsRunning)
                {
                    var task = _operation();
                    _executingTask = task;

                    // When the run ends, the continuation clears the slot only if no newer task
                    // has replaced it; if the operation returned null, nothing is stored and
                    // Execute returns null.
                    task?.ContinueWith(t =>
                    {
                        lock (_syncObject)
                        {
                            if (t == _executingTask)
                            {
                                _executingTask = null;
                            }
                        }
                    });
                }

                return _executingTask;
            }
        }
    }
}
