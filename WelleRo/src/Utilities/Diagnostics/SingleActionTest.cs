/*
 * Runs a boolean test function on a fixed input at most once and keeps the outcome. Status moves
 * from Unknown to InProgress, then to Succeeded or Failed. Concurrent Run calls share one
 * execution through a SingletonTask. An exception thrown by the test is stored and rethrown on
 * every later read of Result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.Threading;

namespace WelleRo.Utilities.Diagnostics
{
    public class SingleActionTest<TInput> : IAsyncTest<TInput, bool>
    {
        private readonly SingletonTask<bool> _testSingletonTask;
        private readonly object _syncObject = new object();
        private Status _status;

        public Exception CaughtException { get; set; }

        public TInput Input { get; }

        /// <summary>
        /// A stored exception takes precedence over Status, so a test that threw raises that
        /// exception here instead of returning false.
        /// </summary>
        public bool Result
        {
            get
            {
                lock(_syncObject)
                {
                    if (CaughtException != null)
                    {
                        throw CaughtException;
                    }

                    return Status == Status.Succeeded;
                }
            }
        }

        public Status Status
        {
            get => _status;
            // StatusUpdated fires on every set, including the sets in Run made while _syncObject
            // is held, so handlers run inside that lock.
            private set
            {
                _status = value;

                StatusUpdated?.Invoke(this, Status);
            }
        }

        public Func<TInput, Task<bool>> TestFunction { get; }

        public event EventHandler<Status> StatusUpdated;

        public SingleActionTest(TInput input, Func<TInput, Task<bool>> testFunction)
        {
            Input = input;
            TestFunction = testFunction ?? throw new ArgumentNullException(nameof(testFunction));
            _testSingletonTask = new SingletonTask<bool>(() => TestFunction(Input));
        }

        public async Task<bool> Run(CancellationToken cancellationToken)
        {
            lock (_syncObject)
            {
                switch (Status)
                {
                    case Status.Unknown:
                        Status = Status.InProgress;
                        break;
                    case Status.InProgress:
                        break; // join the test that is already running
                    // Any finished status returns the stored outcome without running the test
                    // again.
                    default:
                        return Result; // already completed
                }
            }

            var testStatus = Status.Failed;
            Exception caughtException = null;

            try
            {
                var result = await _testSingletonTask.Execute().ConfigureAwait(continueOnCapturedContext: false);
                if (result)
                {
                    testStatus = Status.Succeeded;
                }
            }
            catch(Exception exception)
            {
                caughtException = exception;
            }

            lock (_syncObject)
            {
                // Writes the outcome only while the status is still InProgress, so when several
                // callers finish, the first one's result stands and the others just read it.
                if (Status == Status.InProgress)
                {
                    Status = testStatus;
                    CaughtException = caughtException;
                }
            }

            return Result;
        }
    }
}
