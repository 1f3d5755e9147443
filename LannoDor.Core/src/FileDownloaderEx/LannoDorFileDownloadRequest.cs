/*
 * Wraps the download-cache request so callers can await its end: the constructor routes the
 * complete, canceled and failed events into one task behind Completion. Cancel only raises the
 * canceled event and does not touch Token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Plugins.DownloadCache;

namespace LannoDor.Core.FileDownloaderEx
{
	public class LannoDorFileDownloadRequest : MvxFileDownloadRequest
	{
		public CancellationToken Token { get; }

		public event EventHandler<MvxFileDownloadedEventArgs> DownloadCanceled;

		public Task Completion => _completion.Task;

		/// <summary>
		/// Continuations run asynchronously, so code awaiting Completion does not run inline inside
		/// the event handler that finishes it.
		/// </summary>
		private readonly TaskCompletionSource<bool> _completion =
			new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		public LannoDorFileDownloadRequest(CancellationToken token, string url, string downloadPath)
			: base(url, downloadPath)
		{
			Token = token;

			DownloadComplete += (_, _) => _completion.TrySetResult(true);
			// A cancel ends the task successfully rather than as canceled. The Try methods ignore
			// any event after the first, so a late failure after a cancel is dropped.
			DownloadCanceled += (_, _) => _completion.TrySetResult(true);
			DownloadFailed += (_, args) => _completion.TrySetException(args.Value);
		}

		public void Cancel()
		{
			DownloadCanceled?.Invoke(this, new MvxFileDownloadedEventArgs(Url, DownloadPath));
		}
	}
}
