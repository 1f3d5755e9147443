/*
 * Adds cancellable async downloads to a target path on top of the MvvmCross downloader, along with
 * pausing and resuming downloads and cancelling queued requests.
 */
using MvvmCross.Plugins.DownloadCache;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.FileDownloaderEx
{
	public interface ILannoDorHttpFileDownloader : IMvxHttpFileDownloader
	{
		Task RequestDownloadAsync(CancellationToken ct, string url, string downloadPath);
		void SuspendDownloads();
		void ResumeDownloads();
		string[] CancelQueuedRequests();
	}
}
