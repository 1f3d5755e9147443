/*
 * Runs an action under a Monitor lock on an object the caller supplies. It can run on the calling
 * thread, on a thread-pool task, or on the calling thread when the lock is free at once and on a
 * task when it is not. The async paths discard their task, so the caller never sees an exception
 * from them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.DownloadCacheEx;

public static class MvxLockableObjectHelpers
{
    public static void RunSyncWithLock(object lockObject, Action action)
    {
        lock (lockObject)
        {
            action.Invoke();
        }
    }

    public static void RunAsyncWithLock(object lockObject, Action action)
    {
        _ = Task.Run(() =>
        {
            lock (lockObject)
            {
                action.Invoke();
            }
        });

    }

    public static void RunSyncOrAsyncWithLock(object lockObject, Action action, Action whenComplete = null)
    {
        if (Monitor.TryEnter(lockObject))
        {
            try
            {
                action.Invoke();
            }
            finally
            {
                Monitor.Exit(lockObject);
            }

            // Runs after Monitor.Exit, outside the lock, and is skipped when the action throws,
            // because that exception leaves the method first.
            whenComplete?.Invoke();
        }
        else
        {
            _ = Task.Run(() =>
            {
                lock (lockObject)
                {
                    action.Invoke();
                }

                whenComplete?.Invoke();
            });
        }
    }
}
