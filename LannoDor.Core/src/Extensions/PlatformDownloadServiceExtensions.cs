/*
 * Suspends the download session and returns a handle whose disposal restarts or resumes it without
 * waiting for that to finish.
 */
using System.Reactive.Disposables;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Core.Extensions;

public static class PlatformDownloadServiceExtensions
{
    public static async Task<IDisposable> SuspendAllDownloads(this IPlatformDownloadService service)
    {
        await service.SuspendSession();
        return Disposable.Create(() => service.StartOrResumeSession().FireAndForget());
    }
}
