using System;

namespace MvvmCross.Plugins.DownloadCache
{
    /// <summary>
    /// Declares a callback-based downloader that saves a URL to a local path.
    /// </summary>
    public interface IMvxHttpFileDownloader
    {
        void RequestDownload(string url, string downloadPath, Action success, Action<Exception> error);
    }
}
