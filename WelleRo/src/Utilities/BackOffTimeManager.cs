namespace WelleRo.Utilities
{
    using System;
    using System.Threading;

    /// <summary>
    /// Sleeps for a delay that doubles with each sleep, from the minimum up to the maximum, until
    /// it is reset.
    /// </summary>
    public class BackOffTimeManager
    {
        private readonly int _minimumMilliseconds;
        private readonly int _maximumMilliseconds;
        private int _currentMilliseconds;
        private int _sleeping;

        public BackOffTimeManager(int minimumMilliseconds, int maximumMilliseconds)
        {
            _minimumMilliseconds = minimumMilliseconds;
            _maximumMilliseconds = Math.Max(minimumMilliseconds, maximumMilliseconds);
            _currentMilliseconds = minimumMilliseconds;
        }

        /// <summary>
        /// True while a <see cref="Sleep"/> call is under way.
        /// </summary>
        public bool Sleeping => Volatile.Read(ref _sleeping) != 0;

        /// <summary>
        /// Blocks for the current delay, then doubles the delay for the next call.
        /// </summary>
        public void Sleep()
        {
            var delay = Interlocked.Exchange(ref _currentMilliseconds, (int)Math.Min((long)_currentMilliseconds * 2, _maximumMilliseconds));
            Interlocked.Exchange(ref _sleeping, 1);
            try
            {
                Thread.Sleep(delay);
            }
            finally
            {
                Interlocked.Exchange(ref _sleeping, 0);
            }
        }

        public void Reset()
        {
            Interlocked.Exchange(ref _currentMilliseconds, _minimumMilliseconds);
        }

        public override string ToString()
        {
            return $"{_currentMilliseconds} ms";
        }
    }
}
