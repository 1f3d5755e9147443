// Stands for the platform's IPlatformDownloadService (the background download session): queued
// files are downloaded one after the other while the session runs, to the offline path that
// DocumentDownloadService names, which is then told the file has arrived or that it failed.
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;

namespace LannoDor.Platform;

public class PlatformDownloadService : IPlatformDownloadService
{
    private record Download(string Url, Guid DocumentId, Account Account);

    private readonly object _lock = new();
    private readonly List<Download> _queue = new();
    private readonly HttpClient _http = new();
    private bool _hasSession;
    private bool _running;
    private Task _worker = Task.CompletedTask;

    public List<Guid> Downloaded { get; } = new();

    public void CreateSession()
    {
        lock (_lock) _hasSession = true;
    }

    public void EndSession()
    {
        lock (_lock)
        {
            _hasSession = false;
            _running = false;
            _queue.Clear();
        }
    }

    public Task StartOrResumeSession()
    {
        lock (_lock)
        {
            _hasSession = true;
            _running = true;
            if (_worker.IsCompleted) _worker = Task.Run(Work);
        }
        return Task.CompletedTask;
    }

    public Task SuspendSession()
    {
        lock (_lock) _running = false;
        return Task.CompletedTask;
    }

    public Task QueueFileToDownload(string url, Guid documentId, Account account = null)
    {
        account ??= Mvx.IoCProvider.Resolve<IAccountService>().Account;
        lock (_lock)
        {
            _queue.RemoveAll(d => d.DocumentId == documentId && d.Url == url);
            _queue.Add(new Download(url, documentId, account));
        }
        return Task.CompletedTask;
    }

    public Task CancelDownload(Guid documentId) => CancelDownload(new[] { documentId });

    public Task CancelDownload(IEnumerable<Guid> documentIds)
    {
        var ids = documentIds.ToHashSet();
        lock (_lock) _queue.RemoveAll(d => ids.Contains(d.DocumentId));
        return Task.CompletedTask;
    }

    /// <summary>Downloads left in the queue from a session that stopped must be started again.</summary>
    public Task<bool> ShouldRestartDownload()
    {
        lock (_lock) return Task.FromResult(!_running && _queue.Count > 0);
    }

    private async Task Work()
    {
        while (true)
        {
            Download next;
            lock (_lock)
            {
                if (!_running || !_hasSession || _queue.Count == 0)
                {
                    return;
                }
                next = _queue[0];
                _queue.RemoveAt(0);
            }

            var service = Mvx.IoCProvider.Resolve<DocumentDownloadService>();
            var path = service.GetOfflineFilePathFromUrl(next.Account, next.DocumentId, next.Url);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await using (var target = File.Create(path))
                await using (var source = await _http.GetStreamAsync(next.Url))
                {
                    await source.CopyToAsync(target);
                }
                lock (Downloaded) Downloaded.Add(next.DocumentId);
                await service.HandleFileDownloaded(next.Account, next.DocumentId, path);
            }
            catch (HttpRequestException)
            {
                // The file stays missing and the core is told, as a failed platform download is: it
                // queues the download again until its retry limit puts the item in error.
                if (File.Exists(path)) File.Delete(path);
                await service.RetryDownload(next.Account, next.Url, next.DocumentId);
            }
        }
    }
}
