/*
 * Holds a 64-bit count that threads can read, raise and lower without a lock; Increment and
 * Decrement return the new value.
 */
using System.Threading;

namespace WelleRo.Threading
{
    public class AtomicCounter
    {
        private long _counter;

        public long Value => Interlocked.Read(ref _counter);

        public long Decrement()
        {
            return Interlocked.Decrement(ref _counter);
        }

        public long Increment()
        {
            return Interlocked.Increment(ref _counter);
        }
    }
}
