/*
 * Hands out stable long ids for object instances from one process-wide ObjectIDGenerator, so the
 * same object gets the same id on every call. All access to the shared generator goes through a
 * single lock, and the shorter overloads just discard the out value.
 */
using System.Runtime.Serialization;

namespace WelleRo.Diagnostics
{
    public static class ObjectIdGenerator
    {
        #region Static

        private static readonly ObjectIDGenerator _idGenerator = new ObjectIDGenerator();

        private static readonly object _syncObject = new object();

        #endregion

        #region Methods

        public static long GetIdFor(object item)
        {
            bool wasFirstTimeSeen;
            return GetIdFor(item, out wasFirstTimeSeen);
        }

        public static long GetIdFor(object item, out bool wasFirstTimeSeen)
        {
            lock (_syncObject)
            {
                return _idGenerator.GetId(item, out wasFirstTimeSeen);
            }
        }

        public static bool HasId(object item)
        {
            long idIfTracked;
            return HasId(item, out idIfTracked);
        }

        public static bool HasId(object item, out long idIfTracked)
        {
            bool firstTime;
            lock (_syncObject)
            {
                idIfTracked = _idGenerator.HasId(item, out firstTime);
            }
            // ObjectIDGenerator.HasId sets firstTime to true and returns 0 for an object it has
            // never assigned, so the negation means "already tracked" and idIfTracked is 0
            // otherwise.
            return !firstTime;
        }

        #endregion
    }
}
