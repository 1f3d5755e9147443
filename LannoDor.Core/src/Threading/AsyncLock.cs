/*
 * An async mutual-exclusion lock. LockAsync waits on a single-slot semaphore and returns a
 * disposable whose Dispose frees the slot, so callers hold the lock inside a using block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.Threading
{
   public sealed class AsyncLock
    {
        private sealed class Releaser : IDisposable
        {
            private AsyncLock _toRelease;

            internal Releaser(AsyncLock toRelease)
            {
                _toRelease = toRelease;
            }

            public void Dispose()
            {
                // Exchange clears the reference atomically, so a second Dispose releases nothing
                // instead of freeing the semaphore twice.
                var toRelease = Interlocked.Exchange(ref this._toRelease, null);
                toRelease?._semaphore.Release();
            }
        }

        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync(CancellationToken ct)
        {
            // A cancelled token makes WaitAsync throw before the slot is taken, so no releaser is
            // returned.
            await _semaphore.WaitAsync(ct).ConfigureAwait(false);
            return new Releaser(this);
        }

        public Task<IDisposable> LockAsync()
        {
            return LockAsync(CancellationToken.None);
        }
    }
}
