using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.Helpers
{
    public class PendingTaskTracker
    {
        private readonly List<Task> _pending = [];

        /// <summary>
        /// The returned task rethrows the tracked task's failure. The task is removed from the
        /// pending list either way, so a failed task does not stay pending.
        /// </summary>
        public async Task Track(Task task)
        {
            lock (_pending)
            {
                _pending.Add(task);
            }

            try
            {
                await task;
            }
            finally
            {
                lock (_pending)
                {
                    // Remove takes out only one entry, so tracking the same task twice leaves it
                    // listed until its second Track call finishes.
                    _pending.Remove(task);
                }
            }
        }

        public Task WaitForPending()
        {
            Task[] snapshot;
            lock (_pending)
            {
                // The snapshot covers only tasks already tracked. Tasks tracked after this point
                // are not awaited.
                snapshot = _pending.ToArray();
            }

            // never-faulting barrier: a plain WhenAll(snapshot) faults on any failed
            // pending task; the continuation observes the failure and completes normally.
            return Task.WhenAll(snapshot).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }
}
