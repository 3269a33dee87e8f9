/*
 * Runs queued actions on a fixed set of worker threads that share one first-in first-out queue
 * guarded by a single lock. Enqueue adds an action and pulses one waiting worker; each worker
 * dequeues under the lock and then runs the action outside it.
 */
namespace WelleRo.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class ProducerConsumerQueue
    {
        private readonly object _locker;
        private Thread[] _workers;
        private Queue<Action> _actionQueue;

        public ProducerConsumerQueue(int workerCount)
        {
            this._locker = new object();
            this._actionQueue = new Queue<Action>();

            this._workers = new Thread[workerCount];
            for (int i = 0; i < workerCount; i++)
            {
                (this._workers[i] = new Thread(this.Consume)).Start();
            }
        }

        public void Enqueue(Action item)
        {
            lock (this._locker)
            {
                this._actionQueue.Enqueue(item);
                Monitor.Pulse(this._locker);
            }
        }

        public void CleanUp(bool waitForWorkers)
        {
            foreach (Thread worker in this._workers)
            {
                // One null per worker is queued behind the pending actions, so each worker
                // finishes the earlier work and then exits when it dequeues a null.
                this.Enqueue(null);
            }

            if (waitForWorkers)
            {
                foreach (Thread worker in this._workers)
                {
                    worker.Join();
                }
            }
        }

        private void Consume()
        {
            while (true)
            {
                Action item;
                lock (_locker)
                {
                    // A loop rather than an if, because another worker may dequeue the item before
                    // the pulsed worker gets the lock back.
                    while (this._actionQueue.Count == 0)
                    {
                        Monitor.Wait(this._locker);
                    }

                    item = this._actionQueue.Dequeue();
                }

                if (item == null)
                {
                    return;
                }

                item();
            }
        }
    }
}
