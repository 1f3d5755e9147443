/*
 * Declares hyperlink syncing for one document or an array of them, a completion check, cancelling
 * the running sync, and cleanup for an account's deleted documents.
 */
using LannoDor.Client.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IHyperlinkService
    {
        Task Sync(Guid documentId);
        Task Sync(Guid[] documentIds);
        bool IsCurrentSyncCompleted();
        void CancelRunningSyncTask();
        Task CleanUp(Account account, List<Document> deletedDocuments);
    }
}
