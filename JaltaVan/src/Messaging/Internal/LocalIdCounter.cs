using System;
using WelleRo.Threading;
namespace JaltaVan.Messaging.Internal
{
    /// <summary>
    /// Used to keep track of unique identifier values for envelopes.
    /// </summary>
    internal class LocalIdCounter
    {
        //  counter implementation
        private AtomicCounter _counter;

        /// <summary>
        /// default constructor
        /// </summary>
        public LocalIdCounter()
        {
            _counter = new AtomicCounter();
        }
        /// <summary>
        /// constructor
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        public LocalIdCounter(AtomicCounter counter)
        {
            _counter = counter ?? throw new ArgumentNullException("counter");
        }
        /// <summary>
        /// Returns the next available identifier for the counter from an envelope instance.
        /// </summary>
        public LocalId Next()
        {
            // Every call advances the shared counter. Two LocalIdCounters built on the same
            // AtomicCounter never return the same value as each other.
            return new LocalId(_counter.Increment());
        }
    }
}
