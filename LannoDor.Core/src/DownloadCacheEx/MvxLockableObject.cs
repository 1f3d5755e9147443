/*
 * Gives each derived instance its own private lock and forwards every call to the shared helpers,
 * so locked actions on one object run one at a time.
 */
namespace LannoDor.Core.DownloadCacheEx;

public abstract class MvxLockableObject
{
    private readonly object _lockObject = new object();

    protected void RunSyncWithLock(Action action)
    {
        MvxLockableObjectHelpers.RunSyncWithLock(_lockObject, action);
    }

    protected void RunAsyncWithLock(Action action)
    {
        MvxLockableObjectHelpers.RunAsyncWithLock(_lockObject, action);
    }

    protected void RunSyncOrAsyncWithLock(Action action, Action whenComplete = null)
    {
        MvxLockableObjectHelpers.RunSyncOrAsyncWithLock(_lockObject, action, whenComplete);
    }
}
