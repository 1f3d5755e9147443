/*
 * Runs HTTP file downloads through a queue with a cap on how many run at once and a switch that
 * can pause new starts. A caller enters through RequestDownloadAsync, or the callback form
 * RequestDownload. If a request with the same URL is already running, the caller waits on that
 * one. Otherwise the request is queued, and StartNextQueuedItem moves it into the running set once
 * a slot is free and the switch is on. When a request ends, OnRequestFinished frees its slot and
 * starts the next queued item.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LannoDor.Client;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Logging;

namespace LannoDor.Core.FileDownloaderEx;

/// <inheritdoc />
public class LannoDorHttpFileDownloader : MvxLockableObject, ILannoDorHttpFileDownloader
{
    private const int DefaultMaxConcurrentDownloads = 20;
    private const string DefaultFileDownloaderName = "Unknown HttpFileDownloader";

    public string Name { get; }

    private readonly int _maxConcurrentDownloads;
    /// <summary>
    /// Requests that have been started. The value is always true, so only key membership matters.
    /// </summary>
    private readonly Dictionary<LannoDorFileDownloadRequest, bool> _currentRequests = new();
    private readonly Queue<LannoDorFileDownloadRequest> _queuedRequests = new();
    /// <summary>
    /// Starts as true, so downloads run until suspended. A new subscriber gets the latest value at
    /// once.
    /// </summary>
    private readonly ISubject<bool> _shouldBeRunning = new BehaviorSubject<bool>(true);
    private readonly global::LannoDor.Logging.ILogger _logger = MvvmCross.Mvx.IoCProvider.Resolve<global::LannoDor.Logging.ILoggerFactory>().GetLogger<LannoDorHttpFileDownloader>();

    public LannoDorHttpFileDownloader(int maxConcurrentDownloads = DefaultMaxConcurrentDownloads, string fileDownloaderName = DefaultFileDownloaderName)
    {
        Name = fileDownloaderName;
        _maxConcurrentDownloads = maxConcurrentDownloads;
    }

    /// <inheritdoc />
    public async Task RequestDownloadAsync(CancellationToken ct, string url, string downloadPath)
    {
        /* check to see if we already have a request running for this url */
        LannoDorFileDownloadRequest? currentRequest = null;
        RunSyncWithLock(() =>
        {
            // Only started requests are matched here. Two calls for a URL that is still queued
            // both enqueue.
            currentRequest = _currentRequests.Keys.FirstOrDefault(r => r.Url == url);
        });

        if (currentRequest != null)
        {
            // A failure in the shared request reaches this caller too.
            await currentRequest.Completion;
            return;
        }

        var request = new LannoDorFileDownloadRequest(ct, url, downloadPath);

        RunSyncOrAsyncWithLock(() =>
        {
            _queuedRequests.Enqueue(request);
            // With the default of 20, a twenty-first request stays queued until a running one
            // finishes.
            if (_currentRequests.Count < _maxConcurrentDownloads)
            {
                StartNextQueuedItem().FireAndForget();
            }
        });

        try
        {
            await request.Completion;
        }
        catch (Exception ex)
        {
            ex.LogException();
            throw;
        }
        finally
        {
            // This runs on success, failure or cancellation. Dictionary.Remove simply returns
            // false for a request that was never started.
            OnRequestFinished(request);
        }
    }

    /// <inheritdoc />
    public void SuspendDownloads()
    {
        _shouldBeRunning.OnNext(false);
        _logger.Info(Name + " downloader queue suspended");
    }

    /// <inheritdoc />
    public void ResumeDownloads()
    {
        _shouldBeRunning.OnNext(true);
        _logger.Info(Name + " downloader queue resumed");
    }

    /// <inheritdoc />
    public string[] CancelQueuedRequests()
    {
        var cancelledRequests = new List<LannoDorFileDownloadRequest>();
        RunSyncWithLock(() =>
        {
            cancelledRequests.AddRange(_queuedRequests);
            _queuedRequests.Clear();
        });

        foreach (var c in cancelledRequests)
        {
            // Cancel is called outside the lock, after the queue has been emptied.
            c.Cancel();
        }

        var urls = cancelledRequests.Select(request => request.Url).ToArray();
        return urls;
    }

    /// <inheritdoc />
    public async void RequestDownload(string url, string downloadPath, Action? success, Action<Exception>? error)
    {
        try
        {
            await RequestDownloadAsync(CancellationToken.None, url, downloadPath);
            success?.Invoke();
        }
        catch (Exception ex)
        {
            error?.Invoke(ex);
        }
    }

    private void OnRequestFinished(LannoDorFileDownloadRequest request)
    {
        RunSyncOrAsyncWithLock(() =>
        {
            _currentRequests.Remove(request);
            if (_queuedRequests.Any())
            {
                StartNextQueuedItem().FireAndForget();
            }
        });
    }

    private async Task StartNextQueuedItem()
    {
        if (_currentRequests.Count >= _maxConcurrentDownloads)
        {
            return;
        }

        // This waits until the switch is on. Suspending only holds back queued requests and leaves
        // running ones alone.
        await _shouldBeRunning.Where(isRunning => isRunning).Take(1);

        RunSyncOrAsyncWithLock(() =>
        {
            // The count is checked again because other requests may have started during the wait.
            if (_currentRequests.Count >= _maxConcurrentDownloads)
            {
                return;
            }

            if (!_queuedRequests.Any())
            {
                return;
            }

            var request = _queuedRequests.Dequeue();
            // A request whose token was cancelled while it sat in the queue is cancelled here
            // instead of started.
            if (request.Token.IsCancellationRequested)
            {
                request.Cancel();
                return;
            }

            _currentRequests.Add(request, true);
            request.Start();
        });
    }
}
