using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace ObriNor.Model
{
    public class TaskQueue<T> : IDisposable where T : class
    {
        private Thread[] _workers;
        private Action<T> _action;
        private object _lockObject = new object();
        private Queue<T> _taskQueue = new Queue<T>();

        public TaskQueue(int workerCount, Action<T> action)
        {
            _workers = new Thread[workerCount];
            _action = action;
            // Create and start a separate thread for each worker
            for (int i = 0; i < workerCount; i++)
            {
                _workers[i] = new Thread(Consume);
                _workers[i].Name = "Consumer" + i;
                _workers[i].Start();
            }
        }

        public void Dispose()
        {
            // Queued work is dropped, under the lock, before the exit markers are added behind it.
            Clear();

            // Enqueue one null task per worker to make each exit.
            foreach (Thread thread in _workers)
            {
                // Each null marker stops exactly one worker, so one is added for every thread.
                EnqueueTask(null);
            }

            // Wait for workers to finish
            foreach (Thread thread in _workers)
            {
                // Join blocks until each worker finishes its current action, so this must not be
                // called from a worker thread.
                thread.Join();
            }
        }

        public void EnqueueTask(T task)
        {
            lock (_lockObject)
            {
                _taskQueue.Enqueue(task);
                // PulseAll wakes every waiting worker; the surrounding while loop makes the ones
                // that find an empty queue sleep again.
                Monitor.PulseAll(_lockObject);
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                _taskQueue.Clear();
                // Clearing removes any null exit markers already queued too, so calling Clear
                // after Dispose has started can leave workers waiting forever.
                Monitor.PulseAll(_lockObject);
            }
        }

        private void Consume()
        {
            while (true)
            {
                T task = null;

                lock (_lockObject)
                {
                    // A loop rather than an if, because a woken worker may find the queue emptied
                    // by another worker or by Clear.
                    while (_taskQueue.Count == 0)
                    {
                        Monitor.Wait(_lockObject);
                    }

                    task = _taskQueue.Dequeue();
                }

                // If this worker gets a null task, it should exit.
                if (task == null)
                {
                    return;
                }

                // Runs outside the lock, so new tasks can be queued while it runs; an exception
                // here ends this worker thread.
                _action(task);
            }
        }
    }
}
