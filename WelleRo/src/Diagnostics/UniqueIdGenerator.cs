/*
 * Returns the result of Increment on one static AtomicCounter that every caller in the process
 * shares, as a source of distinct long values.
 */
namespace WelleRo.Diagnostics
{
    public static class UniqueIdGenerator
    {
        #region Static

        private static readonly Threading.AtomicCounter _counter = new Threading.AtomicCounter();

        #endregion

        #region Methods

        public static long GetUniqueValue()
        {
            return _counter.Increment();
        }

        #endregion
    }
}
