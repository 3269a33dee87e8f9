using System;
using System.Collections.Generic;

namespace CybeDex
{
    /// <summary>
    /// The ports tried last, oldest first; holds at most Capacity ports, so a zero or negative
    /// capacity keeps none.
    /// </summary>
    [Serializable]
    public class TriedPortQueue
    {
        private readonly Queue<int> ports = new Queue<int>();
        private int capacity;

        public int Capacity
        {
            get { return capacity; }
            set
            {
                capacity = value;
                Trim();
            }
        }

        public void Enqueue(int port)
        {
            ports.Enqueue(port);
            Trim();
        }

        public bool Contains(int port)
        {
            return ports.Contains(port);
        }

        private void Trim()
        {
            while (ports.Count > 0 && ports.Count > capacity)
            {
                ports.Dequeue();
            }
        }
    }
}
