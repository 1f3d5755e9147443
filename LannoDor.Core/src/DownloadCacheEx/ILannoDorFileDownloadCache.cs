/*
 * Maps HTTP sources and document tile URIs to local files, and tracks whether tiles are cached at
 * a given scale. It also exposes an adjustable maximum cache size, cache clearing and control over
 * background downloads. Both task-based and callback-based ways of requesting a local path are
 * offered.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;

namespace LannoDor.Core.DownloadCacheEx
{
	public interface ILannoDorFileDownloadCache
	{
		void SaveIndexIfNeeded();

		string GetLocalFilePath(string httpSource);

		Task PreDownloadLocalFilePathAsync(string httpSource);

		Task ClearCache();

		string GetLocalTileUrl(Uri uri);

		Task<string> GetOrDownloadTile(Uri uri);

		Task ClearDocumentCache(Uri documentUri);

		/// <summary>
		/// Returns one document Guid paired with a cached flag for each document given.
		/// </summary>
		Task<KeyValuePair<Guid, bool>[]> GetIsTilesCached(IEnumerable<Document> documents, string scale);

		Task MarkTilesCached(Uri documentUri);

		Task<string> GetTileCacheLocation(Uri documentUri);

		bool GetIsTilesCached(Uri documentUri, string scale = null);

		IDisposable SuspendEagerlyThumbnailDownloader();

		void CancelEagerlyDownload();

		void CancellingTileDownload();

		Task<double> GetMaxCache();

		Task SetMaxCache(double maxCache);

		void DeleteFile(string url);

		Task<string> RequestLocalFilePathAsync(string httpSource);

		string GetShareCacheTempFileName(string fileName);

		string MoveToCache(string httpSource, string srcPath);

		/// <summary>
		/// Reports the outcome through the success or error callback instead of a returned task,
		/// and takes the cancellation token first.
		/// </summary>
		void RequestLocalFilePath(
			CancellationToken ct,
			string httpSource,
			Action<string> success,
			Action<Exception> error);
	}
}
