using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Plugins.DownloadCache;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Core.FileDownloaderEx;

namespace LannoDor.Core.DownloadCacheEx
{
	/// <summary>
	/// Keeps downloaded files under fixed local paths derived from their url: files of a document
	/// (tiles and thumbnails, under ".../content-{projectId}/{documentId}/...") go to a folder per
	/// document in the print cache, every other file to the image cache; files to share go to the
	/// share cache. Downloads go through the registered <see cref="IMvxHttpFileDownloader"/>.
	/// </summary>
	public class LannoDorFileDownloadCache : ILannoDorFileDownloadCache, IMvxFileDownloadCache
	{
		/// <summary>
		/// Used when no index file exists or it cannot be read. SetMaxCache replaces it, and the
		/// index keeps the new value across a clear.
		/// </summary>
		private const double DefaultMaxCacheInGb = 1;
		/// <summary>
		/// Written into a document folder to mark its tiles as cached; only its presence is tested.
		/// Trimming never deletes it.
		/// </summary>
		private const string TilesCachedMarker = ".tiles_cached";
		/// <summary>
		/// Trims run at most once per interval, however many downloads finish in between.
		/// </summary>
		private static readonly TimeSpan TrimInterval = TimeSpan.FromMinutes(1);

		private readonly string _imageCachePath;
		private readonly string _printCachePath;
		private readonly string _shareCacheFolder;
		private readonly TimeSpan _maxFileAge;
		private readonly string _indexPath;
		private readonly object _lock = new object();
		private readonly LannoDorHttpFileDownloader _eagerDownloader;

		private CacheIndex _index;
		private bool _indexDirty;
		private CancellationTokenSource _tileCancellation = new CancellationTokenSource();
		private DateTime _lastTrim = DateTime.MinValue;

		public LannoDorFileDownloadCache(string cacheName, string imageCachePath, string printCachePath, string shareCacheFolder, TimeSpan maxFileAge)
		{
			_imageCachePath = imageCachePath;
			_printCachePath = printCachePath;
			_shareCacheFolder = shareCacheFolder;
			_maxFileAge = maxFileAge;
			// The index lives inside the image cache folder, so ClearAll and TrimToMaxCache step
			// over it by path.
			_indexPath = Path.Combine(imageCachePath, cacheName + ".json");
			_eagerDownloader = new LannoDorHttpFileDownloader(2, "Eager thumbnail downloader");
			Directory.CreateDirectory(imageCachePath);
			Directory.CreateDirectory(printCachePath);
			Directory.CreateDirectory(shareCacheFolder);
			_index = LoadIndex();
		}

		/// <summary>
		/// Resolved on each use. If the registered IMvxHttpFileDownloader is not an
		/// ILannoDorHttpFileDownloader, the eager downloader takes its place.
		/// </summary>
		private ILannoDorHttpFileDownloader Downloader =>
			Mvx.IoCProvider.Resolve<IMvxHttpFileDownloader>() as ILannoDorHttpFileDownloader ?? _eagerDownloader;

		/// <summary>
		/// Writes only after SetMaxCache has changed the index since the last save.
		/// </summary>
		public void SaveIndexIfNeeded()
		{
			lock (_lock)
			{
				if (!_indexDirty)
				{
					return;
				}

				File.WriteAllText(_indexPath, JsonConvert.SerializeObject(_index));
				_indexDirty = false;
			}
		}

		public string GetLocalFilePath(string httpSource)
		{
			var path = GetCachePath(httpSource);
			// Missing or stale files count as not cached, and null is returned.
			if (!IsFresh(path))
			{
				return null;
			}

			// Touching the access time marks the file as recently used, so the least-recently-used
			// trim keeps it longer.
			File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
			return path;
		}

		public Task PreDownloadLocalFilePathAsync(string httpSource)
		{
			// Always goes through the eager downloader, which SuspendEagerlyThumbnailDownloader
			// and CancelEagerlyDownload control.
			return DownloadAsync(_eagerDownloader, CancellationToken.None, httpSource);
		}

		public Task<string> RequestLocalFilePathAsync(string httpSource)
		{
			return DownloadAsync(Downloader, CancellationToken.None, httpSource);
		}

		/// <summary>
		/// Being async void, this reports its outcome only through the callbacks. An exception
		/// thrown by success itself is also passed to error.
		/// </summary>
		public async void RequestLocalFilePath(CancellationToken ct, string httpSource, Action<string> success, Action<Exception> error)
		{
			try
			{
				var path = await DownloadAsync(Downloader, ct, httpSource);
				success?.Invoke(path);
			}
			catch (Exception e)
			{
				error?.Invoke(e);
			}
		}

		public void RequestLocalFilePath(string httpSource, Action<string> success, Action<Exception> error)
		{
			RequestLocalFilePath(CancellationToken.None, httpSource, success, error);
		}

		public Task ClearCache()
		{
			return Task.Run(ClearAll);
		}

		public void ClearAll()
		{
			// Queued eager requests and tile downloads are cancelled before the folders are
			// emptied.
			CancelEagerlyDownload();
			CancellingTileDownload();
			foreach (var folder in new[] { _imageCachePath, _printCachePath, _shareCacheFolder })
			{
				foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
				{
					// The index (and with it the chosen maximum size) survives a clear.
					if (entry == _indexPath)
					{
						continue;
					}

					if (Directory.Exists(entry))
					{
						Directory.Delete(entry, true);
					}
					else
					{
						File.Delete(entry);
					}
				}
			}
		}

		public void Clear(string httpSource)
		{
			DeleteFile(httpSource);
		}

		public string GetLocalTileUrl(Uri uri)
		{
			// A fresh cached tile is served from its local path; otherwise the remote url is
			// returned unchanged.
			var path = GetCachePath(uri.OriginalString);
			return IsFresh(path) ? path : uri.OriginalString;
		}

		public Task<string> GetOrDownloadTile(Uri uri)
		{
			CancellationToken token;
			lock (_lock)
			{
				// Read under the lock because CancellingTileDownload swaps the source. A request
				// keeps the token it got here, so a later cancel still reaches it.
				token = _tileCancellation.Token;
			}

			return DownloadAsync(Downloader, token, uri.OriginalString);
		}

		public Task ClearDocumentCache(Uri documentUri)
		{
			return Task.Run(() =>
			{
				var folder = GetDocumentFolder(documentUri);
				// The folder is null when the url has no content-{projectId}/{documentId} pair;
				// then nothing is deleted.
				if (folder != null && Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			});
		}

		public Task<KeyValuePair<Guid, bool>[]> GetIsTilesCached(IEnumerable<Document> documents, string scale)
		{
			// Looks straight in {printCache}/{documentId} without parsing any url.
			return Task.Run(() => documents
				.Select(document => new KeyValuePair<Guid, bool>(document.Id, IsTilesCached(Path.Combine(_printCachePath, document.Id.ToString()), scale)))
				.ToArray());
		}

		public Task MarkTilesCached(Uri documentUri)
		{
			return Task.Run(() =>
			{
				var folder = GetDocumentFolder(documentUri);
				if (folder == null)
				{
					return;
				}

				Directory.CreateDirectory(folder);
				// The timestamp inside is never read; only the file's presence is tested.
				File.WriteAllText(Path.Combine(folder, TilesCachedMarker), DateTime.UtcNow.ToString("O"));
			});
		}

		public Task<string> GetTileCacheLocation(Uri documentUri)
		{
			return Task.FromResult(GetDocumentFolder(documentUri));
		}

		public bool GetIsTilesCached(Uri documentUri, string scale = null)
		{
			var folder = GetDocumentFolder(documentUri);
			return folder != null && IsTilesCached(folder, scale);
		}

		public IDisposable SuspendEagerlyThumbnailDownloader()
		{
			// Eager downloads stay suspended until the returned handle is disposed.
			_eagerDownloader.SuspendDownloads();
			return new ResumeOnDispose(_eagerDownloader);
		}

		public void CancelEagerlyDownload()
		{
			_eagerDownloader.CancelQueuedRequests();
		}

		public void CancellingTileDownload()
		{
			CancellationTokenSource previous;
			lock (_lock)
			{
				previous = _tileCancellation;
				// The new source is in place before the old one is cancelled, so tiles requested
				// from now on are not cancelled by this call.
				_tileCancellation = new CancellationTokenSource();
			}

			// Cancel and Dispose run outside the lock, so callbacks registered on the token do not
			// run while it is held.
			previous.Cancel();
			previous.Dispose();
		}

		public Task<double> GetMaxCache()
		{
			lock (_lock)
			{
				return Task.FromResult(_index.MaxCacheInGb);
			}
		}

		public Task SetMaxCache(double maxCache)
		{
			lock (_lock)
			{
				// A trim follows at once in the background, so lowering the maximum deletes files
				// straight away.
				_index.MaxCacheInGb = maxCache;
				_indexDirty = true;
			}

			SaveIndexIfNeeded();
			return Task.Run(TrimToMaxCache);
		}

		public void DeleteFile(string url)
		{
			var path = GetCachePath(url);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}

		public string GetShareCacheTempFileName(string fileName)
		{
			Directory.CreateDirectory(_shareCacheFolder);
			return Path.Combine(_shareCacheFolder, fileName);
		}

		public string MoveToCache(string httpSource, string srcPath)
		{
			var path = GetCachePath(httpSource);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Overwrites any copy already cached under the same url.
			File.Move(srcPath, path, true);
			return path;
		}

		private async Task<string> DownloadAsync(ILannoDorHttpFileDownloader downloader, CancellationToken ct, string httpSource)
		{
			var path = GetLocalFilePath(httpSource);
			if (path != null)
			{
				return path;
			}

			// The download is written straight to its final cache path.
			path = GetCachePath(httpSource);
			await downloader.RequestDownloadAsync(ct, httpSource, path);
			// A request cancelled in the queue ends without a file.
			if (!File.Exists(path))
			{
				throw new OperationCanceledException($"The download of {new Uri(httpSource).GetLeftPart(UriPartial.Path)} was cancelled");
			}

			// Runs only after a new file has landed, and then at most once per TrimInterval.
			TrimToMaxCacheIfDue();
			return path;
		}

		private bool IsFresh(string path)
		{
			if (!File.Exists(path))
			{
				return false;
			}

			// TimeSpan.MaxValue means a file never goes stale. Otherwise age counts from the last
			// write, not the last access.
			return _maxFileAge == TimeSpan.MaxValue || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= _maxFileAge;
		}

		/// <summary>
		/// A storage signature (the query of a blob url) changes while the file stays the same, so
		/// it is left out of the key.
		/// </summary>
		private string GetCachePath(string httpSource)
		{
			var uri = new Uri(httpSource);
			var key = uri.Query.Contains("sig=", StringComparison.OrdinalIgnoreCase) ? uri.GetLeftPart(UriPartial.Path) : uri.AbsoluteUri;
			var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).ToArray();
			var documentIndex = FindDocumentSegment(segments);
			// The key equals the left part only for signed urls or urls without a query. Such
			// document files, with at least one segment after the document id, are mirrored by
			// path: .../content-{p}/{d}/tiles/1/0.png becomes {printCache}/{d}/tiles/1/0.png.
			if (documentIndex >= 0 && documentIndex < segments.Length - 1 && key == uri.GetLeftPart(UriPartial.Path))
			{
				return Path.Combine(new[] { _printCachePath }.Concat(segments.Skip(documentIndex)).ToArray());
			}

			// All other files are named by the SHA-1 of the key as 40 hex characters, followed by
			// the url's extension.
			var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)));
			return Path.Combine(_imageCachePath, hash + Path.GetExtension(uri.AbsolutePath));
		}

		private string GetDocumentFolder(Uri documentUri)
		{
			var segments = documentUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
			var documentIndex = FindDocumentSegment(segments);
			return documentIndex < 0 ? null : Path.Combine(_printCachePath, segments[documentIndex]);
		}

		/// <summary>
		/// The index of the document id that follows a "content-{projectId}" segment, or -1.
		/// </summary>
		private static int FindDocumentSegment(string[] segments)
		{
			// Stops one short of the end because the id is the following segment.
			for (var i = 0; i < segments.Length - 1; i++)
			{
				// The prefix match ignores case, and the next segment must parse as a Guid.
				if (segments[i].StartsWith("content-", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(segments[i + 1], out _))
				{
					return i + 1;
				}
			}

			return -1;
		}

		private static bool IsTilesCached(string folder, string scale)
		{
			// A scale counts only when the marker exists and a subfolder of that name is present.
			return File.Exists(Path.Combine(folder, TilesCachedMarker))
				&& (scale == null || Directory.Exists(Path.Combine(folder, scale)));
		}

		private void TrimToMaxCacheIfDue()
		{
			lock (_lock)
			{
				// The check and the update share the lock, so two downloads finishing together
				// cannot both start a trim.
				if (DateTime.UtcNow - _lastTrim < TrimInterval)
				{
					return;
				}

				_lastTrim = DateTime.UtcNow;
			}

			Task.Run(TrimToMaxCache);
		}

		/// <summary>
		/// Deletes the least recently used files until the image and print caches fit the maximum.
		/// </summary>
		private void TrimToMaxCache()
		{
			double maxBytes;
			lock (_lock)
			{
				// For example, 1 GB gives 1,073,741,824 bytes.
				maxBytes = _index.MaxCacheInGb * 1024 * 1024 * 1024;
			}

			var files = new[] { _imageCachePath, _printCachePath }
				.SelectMany(folder => new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
				.Where(file => file.FullName != _indexPath && file.Name != TilesCachedMarker)
				.OrderBy(file => file.LastAccessTimeUtc)
				.ToList();
			double total = files.Sum(file => file.Length);
			foreach (var file in files)
			{
				if (total <= maxBytes)
				{
					break;
				}

				// The size is subtracted before the delete, so a file still in use counts as freed
				// for this pass.
				total -= file.Length;
				try
				{
					file.Delete();
				}
				catch (IOException)
				{
					// A file in use stays; the next trim tries again.
				}
			}
		}

		private CacheIndex LoadIndex()
		{
			if (File.Exists(_indexPath))
			{
				try
				{
					// A file holding JSON null also yields the defaults.
					return JsonConvert.DeserializeObject<CacheIndex>(File.ReadAllText(_indexPath)) ?? new CacheIndex();
				}
				catch (JsonException)
				{
					// An unreadable index is replaced by the defaults.
				}
			}

			return new CacheIndex();
		}

		private class CacheIndex
		{
			public double MaxCacheInGb { get; set; } = DefaultMaxCacheInGb;
		}

		private class ResumeOnDispose : IDisposable
		{
			/// <summary>
			/// Cleared on the first Dispose, so downloads are resumed only once.
			/// </summary>
			private LannoDorHttpFileDownloader _downloader;

			public ResumeOnDispose(LannoDorHttpFileDownloader downloader)
			{
				_downloader = downloader;
			}

			public void Dispose()
			{
				_downloader?.ResumeDownloads();
				_downloader = null;
			}
		}
	}
}
