/*
 * Throttles actions with two limits: a semaphore caps how many run at once, and a queue of recent
 * start times caps starts per sliding window. Execute takes a parallelism slot before waiting on
 * the rate, so a caller asleep for the rate keeps its slot.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DriveExportLIB
{
    /// <summary>
    /// Lets at most limit calls start in any periodMillis window, and at most maxParallelism run
    /// at once.
    /// </summary>
    public class ParallelLimiter
    {
        private readonly int _limit;
        private readonly TimeSpan _period;
        private readonly SemaphoreSlim _parallelism;
        /// <summary>
        /// Start times inside the current window, oldest first, guarded by locking on the queue
        /// itself.
        /// </summary>
        private readonly Queue<DateTime> _starts = new Queue<DateTime>();

        public ParallelLimiter(int limit, int periodMillis, int maxParallelism)
        {
            _limit = limit;
            _period = TimeSpan.FromMilliseconds(periodMillis);
            _parallelism = new SemaphoreSlim(maxParallelism, maxParallelism);
        }

        public void Execute(Action action)
        {
            _parallelism.Wait();
            try
            {
                WaitForRate();
                action();
            }
            finally
            {
                _parallelism.Release();
            }
        }

        private void WaitForRate()
        {
            while (true)
            {
                TimeSpan wait;
                lock (_starts)
                {
                    DateTime now = DateTime.UtcNow;
                    while (_starts.Count > 0 && now - _starts.Peek() >= _period) _starts.Dequeue();
                    if (_starts.Count < _limit)
                    {
                        _starts.Enqueue(now);
                        return;
                    }
                    // Time until the oldest start leaves the window. Example: period 1000 ms and
                    // oldest start 300 ms ago gives 700 ms.
                    wait = _period - (now - _starts.Peek());
                }
                // Sleeps outside the lock, then checks again, since another thread may have taken
                // the freed place.
                Thread.Sleep(wait);
            }
        }
    }
}
