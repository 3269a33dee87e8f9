/*
 * Enumerates a non-empty list once around, starting at any index and wrapping past the end, and
 * serves as both the sequence and its enumerator. A writable list is copied, so later changes to
 * the caller's list are not seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace WelleRo.Utilities.Collections
{
    public class CircularListEnumerator<T> : IEnumerable<T>, IEnumerator<T>
    {
        readonly IList<T> list;
        readonly int startingIndex;
        int _index;
        private bool previousMoveReachedEnd;

        int Index
        {
            get => _index;
            set
            {
                // Wraps any value into 0..Count-1; with Count 3, -1 becomes 2, because % in C#
                // keeps the sign of the dividend.
                var x = value % list.Count;
                if (x < 0)
                {
                    x += list.Count;
                }
                _index = x;
            }
        }

        object IEnumerator.Current => Current;
        
        readonly object lockObject = new object();

        public T Current
        {
            get 
            {
                lock (lockObject)
                {
                    return list[Index];
                }
            }
        }

        public bool IsDisposed { get; private set; }

        public CircularListEnumerator(IList<T> items, int startAtIndex = 0)
        {
            this.list = items ?? throw new ArgumentNullException(nameof(items));
            if (items.Count < 1)
            {
                throw new ArgumentException("List must be non-empty", nameof(items));
            }
            if (items.IsReadOnly)
            {
                this.list = items;
            }
            else
            {
                this.list = new List<T>(items);
            }
            // Starts one before startAtIndex so the first MoveNext lands on it; that slot is also
            // the last element of a full pass.
            Index = startAtIndex - 1;
            startingIndex = Index;
        }

        public bool MoveNext()
        {
            lock (lockObject)
            {
                Index++;
                var previousHadReachedEnd = previousMoveReachedEnd;
                // Trace for Count 3 and start 0: positions 0, 1 and 2 return true, and reaching 2,
                // the starting slot, makes the next call return false once.
                previousMoveReachedEnd = startingIndex == Index;
                return !previousHadReachedEnd;
            }
        }

        public void Reset()
        {
            lock (lockObject)
            {
                Index = startingIndex;
            }
        }

        /// <summary>
        /// Returns this same object, so two enumerations share one position.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
        }
    }
}
