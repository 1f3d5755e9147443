/*
 * Download contract with session lifecycle calls (create, end, start or resume, suspend) and
 * per-document queueing and cancelling keyed by Guid; account defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoDor.Client.Entities;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface IPlatformDownloadService
	{
		void CreateSession();

		void EndSession();

		Task StartOrResumeSession();

		Task SuspendSession();

		Task QueueFileToDownload(string url, Guid documentId, Account account = null);

		Task CancelDownload(Guid documentId);

		Task CancelDownload(IEnumerable<Guid> documentIds);

		Task<bool> ShouldRestartDownload();
	}
}
