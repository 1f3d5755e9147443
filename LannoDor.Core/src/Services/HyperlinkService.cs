/*
 * Keeps a user database's stored hyperlinks for documents up to date. Each Sync call cancels the
 * run in progress and chains a new run after it, so a new run starts only once the previous one
 * has ended. A run picks active documents whose parsed hyperlinks aren't saved yet. It splits them
 * into those read from a local archive and those downloaded from project storage, and deletes
 * their existing hyperlink rows. It then inserts fresh rows, merges them and marks each document
 * saved. Busy-database errors are retried per document until the save ends or the token is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;
using SQLite;

namespace LannoDor.Core.Services
{
    public class HyperlinkService : IHyperlinkService
    {
        /// <summary>
        /// Replaced on every Sync call. Cancelling it stops the most recently started run at its
        /// next check, while a run chained behind it gets its own fresh token.
        /// </summary>
        private CancellationTokenSource _hyperlinkSyncToken = null;
        
        private readonly IAccountService _accountService;
        private readonly IProjectService _projectService;
        private readonly IDatabaseService _db;
        private readonly IConnectivityService _connectivityService;
        private readonly ILogger _logger;
        private readonly IGenericClient _genericClient;
        private readonly MergeCalloutsService _mergeService;
        /// <summary>
        /// Resolved from the MvvmCross container only on first use, which happens when an offline
        /// document's archive path is needed.
        /// </summary>
        private readonly Lazy<IDocumentDownloadService> _documentDownloadService = new (Mvx.IoCProvider.Resolve<IDocumentDownloadService>);
        /// <summary>
        /// Tail of the chain of sync runs; each Sync appends to it while it hasn't finished.
        /// </summary>
        private Task _currentSync;

        public HyperlinkService(IAccountService accountService, IProjectService projectService, IDatabaseService databaseService, IGenericClient genericClient, IConnectivityService connectivityService, MergeCalloutsService mergeService, ILoggerFactory loggerFactory)
        {
            _db = databaseService;
            _accountService = accountService;
            _projectService = projectService;
            _genericClient = genericClient;
            _connectivityService = connectivityService;
            _mergeService = mergeService;
            _logger = loggerFactory.GetLogger<HyperlinkService>();
        }

        public async Task Sync(Guid documentId)
        {
            await Sync([documentId]);
        }

        public async Task Sync(Guid[] documentIds)
        {
            // Cancelling first makes the run in progress stop at its next check, so the new run
            // chained after it starts sooner.
            CancelRunningSyncTask();
            _hyperlinkSyncToken = new CancellationTokenSource();
            var token = _hyperlinkSyncToken.Token;

            
            if (_currentSync != null && !IsCurrentSyncCompleted())
            {
                // ContinueWith runs whatever the previous run's outcome, including cancellation or
                // failure. The async lambda yields a Task<Task>, and Unwrap makes _currentSync
                // complete only when the new run itself does.
                _currentSync = _currentSync.ContinueWith(async _ => await SyncHyperlinksForDocuments(documentIds, token)).Unwrap();
            }
            else
            {
                _currentSync = SyncHyperlinksForDocuments(documentIds, token);
            }

            await _currentSync;
        }

        public bool IsCurrentSyncCompleted()
        {
            // True when no run exists or the current one has finished in any way: completed,
            // faulted or cancelled.
            return !(_currentSync != null && !_currentSync.IsCompleted && !_currentSync.IsFaulted) ||
                   _currentSync.IsCanceled; 
        }

        public void CancelRunningSyncTask() => _hyperlinkSyncToken?.Cancel();

        /// <summary>
        /// Example: if ids A and B are requested but B already has IsHyperlinkSaved set, only A is
        /// processed. If nothing qualifies, or nothing falls in either download group, the run ends
        /// without touching the hyperlink table.
        /// </summary>
        private async Task SyncHyperlinksForDocuments(Guid[] documentIds, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            var userDb = await _db.GetUserDatabase(_accountService.Account, true);
            var documentRepo = await userDb.GetRepository<Document>();


            //Active
            //No Hyperlinks
            //Has Parsed Hyperlinks
            List<Document> documentsToSync =
                await GetAllDocumentsToSync(documentRepo, documentIds);

            if (documentsToSync.None())
            {
                return;
            }

            token.ThrowIfCancellationRequested();
            List<DownloadedItem> offlineItems = await GetOfflinedItems(documentsToSync);

            // The online group needs connectivity and excludes any document with a downloaded-item
            // row for itself or its parent folder, whatever that row's status. The offline group
            // takes only Completed rows. A document whose download is still in progress therefore
            // lands in neither group and stays unsaved for this run.
            var onlineDocuments = GetOnlineDocumentsToSyncForProject(documentsToSync,
                offlineItems);

            var offlineDocuments = GetOfflineDocumentsToSyncForProject(documentsToSync,
                offlineItems);

            token.ThrowIfCancellationRequested();
            if (onlineDocuments.None() && offlineDocuments.None())
            {
                return;
            }

            token.ThrowIfCancellationRequested();
            await SyncHyperlinkForDocuments(documentRepo, onlineDocuments, offlineDocuments, token);
        }

        private async Task<List<Document>> GetAllDocumentsToSync(IRepository<Document> documentRepo,
            Guid[] documentIds)
        {
            // Candidates must be active, parsed and not yet marked saved, so a document whose
            // hyperlinks were saved earlier is skipped.
            return await documentRepo.List(documentIds,
                ids => d => ids.Contains(d.Id) && d.IsActive && !d.IsHyperlinkSaved && d.HyperlinksParsed
            );
        }

        private async Task SyncHyperlinkForDocuments(IRepository<Document> documentRepo,
            List<Document> onlineDocuments, List<Document> offlineDocuments, CancellationToken token = default)
        {
            var userDB = await _db.GetUserDatabase(_accountService.Account, true);
            
            
            IRepository<Hyperlink> hyperlinkRepo = await userDB.GetRepository<Hyperlink>();

            token.ThrowIfCancellationRequested();
            // Old rows of both groups are deleted up front, before any new rows are written, so a
            // document whose later save fails is left without its old rows.
            Document[] documentsToProcess = onlineDocuments.Concat(offlineDocuments).ToArray();
            await DeleteExistingEntriesOfDocuments(hyperlinkRepo, documentsToProcess, token);

            token.ThrowIfCancellationRequested();
            await SyncHyperlinksForOfflineDocuments(documentRepo, offlineDocuments, token);

            // Connectivity is checked again because it can change during the offline saves. If it
            // dropped, the online documents have already lost their old rows but keep
            // IsHyperlinkSaved unset, so the next sync selects them again.
            if (_connectivityService.IsConnected)
            {
                await SyncHyperlinksForOnlineDocuments(documentRepo, onlineDocuments, token);
            }
        }

        private Task SyncHyperlinksForOfflineDocuments(
            IRepository<Document> documentRepo,
            List<Document> documents,
            CancellationToken token)
        {
            // Offline documents read their hyperlink JSON from the downloaded archive, at a file
            // name derived from the document.
            return SyncHyperlinksForDocuments(
                documentRepo,
                documents,
                token,
                document =>
                    _documentDownloadService.Value.GetFilePathFromArchive(
                        document.Id,
                        document.GetDocumentHyperlinkFileName())
            );
        }

        private Task SyncHyperlinksForOnlineDocuments(
            IRepository<Document> documentRepo,
            List<Document> documents,
            CancellationToken token)
        {
            // A null path makes GetHyperlink download the JSON from the project's storage URL
            // instead.
            return SyncHyperlinksForDocuments(
                documentRepo,
                documents,
                token,
                _ => null
            );
        }

        private async Task SyncHyperlinksForDocuments(
            IRepository<Document> documentRepo,
            List<Document> documents,
            CancellationToken token,
            Func<Document, string> jsonPathProvider)
        {
            // Documents are handled one at a time, each fetched and saved before the next. A
            // cancellation between them leaves the remaining documents unsaved for a later run.
            foreach (var document in documents)
            {
                var jsonFilePath = jsonPathProvider(document);

                var hyperlinks = await GetHyperlink(document, jsonFilePath)
                    .ToArrayAsync();
                
                await SyncHyperlinkForDocument(documentRepo, token, document, hyperlinks);
            }
        }

        private async Task SyncHyperlinkForDocument(IRepository<Document> documentRepo, CancellationToken token, Document document,
            Hyperlink[] hyperlinks)
        {
            // Loops while the save reports a busy database. The token check after each attempt is
            // the only way out of a loop that keeps getting busy results, and it also throws after
            // a successful save if cancellation was requested.
            bool errorRetry;
            do
            {
                errorRetry = await SyncHyperlinkContentOfDocument(documentRepo, document, token, hyperlinks);
                token.ThrowIfCancellationRequested();
            } while (errorRetry);
        }

        /// <summary>
        /// Returns folder rows for the documents' parent folders plus document rows for the
        /// documents themselves, as one list. Example: document D inside downloaded folder F yields
        /// F's folder row, which is enough for the split to treat D as downloaded.
        /// </summary>
        private async Task<List<DownloadedItem>> GetOfflinedItems(List<Document> allDocuments)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account, true).ConfigureAwait(false);

            List<Guid> parentFolderIds = allDocuments.Where(d => d.ParentFolderId.HasValue)
                .Select(d => d.ParentFolderId.Value).ToList();

            List<Guid> documentIds = allDocuments.Select(d => d.Id).ToList();

            IRepository<DownloadedItem> downloadItemRepo = await userDb.GetRepository<DownloadedItem>();
            List<DownloadedItem> downloadedItems = await downloadItemRepo.List(parentFolderIds,
                ids => item => item.Type == ItemType.Folder && ids.Contains(item.Id));

            downloadedItems.AddRange(await downloadItemRepo.List(documentIds,
                ids => item => item.Type == ItemType.Document && ids.Contains(item.Id)));

            return downloadedItems;
        }

        private async Task DeleteExistingEntriesOfDocuments(IRepository<Hyperlink> hyperlinkRepo, IEnumerable<Document> documents,
            CancellationToken token = default)
        {
            // Each document's Id is the key matched against the Hyperlink table's DocumentId
            // column.
            await hyperlinkRepo.DeleteAll(documents, d => d.Id, "DocumentId", token);
        }

        private async Task<bool> SyncHyperlinkContentOfDocument(IRepository<Document> documentRepo,
            Document document, CancellationToken? token, IEnumerable<Hyperlink> hyperlinks)
        {
            try
            {
                var userDb = await _db.GetUserDatabase(_accountService.Account, true);
                _logger.Debug($"Saving Hyperlinks for Document: {document.Id} to database");
                // The flag is saved last, after the rows and their merge: the user database's
                // connection is shared with the syncs, so this save runs as their steps do, each
                // list write in a transaction of its own, and no transaction is held open across
                // them. A save that fails half-way leaves the flag unset, and the next sync deletes
                // the document's rows and saves them again.
                document.IsHyperlinkSaved = true;
                var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
                try
                {
                    foreach (var hyperlink in hyperlinks)
                    {
                        // Every hyperlink takes the document's sheet number as its sequence
                        // number.
                        hyperlink.SequenceNumber = document.SheetNumber;
                    }

                    await hyperlinkRepo.InsertAll(hyperlinks.ToList());
                    
                    await _mergeService.SyncHyperlinks(document.Id);

                    await documentRepo.Update(document);
                }
                catch (Exception innerEx)
                {
                    // Any failure inside the inner block, SQLite ones included, is logged and
                    // swallowed here. The method then returns false, so this document is not
                    // retried in this run.
                    _logger.Warn(
                        $"This is an expected exception: Hyperlink synchronization failed because the document was deleted or updated, you should see a reason in the log below:{innerEx}");
                }

                token?.ThrowIfCancellationRequested();
                return false;
            }
            catch (SQLiteException ex)
            {
                //SQLite.SQLiteException (0x80004005): database is locked
                if (ex.Result == SQLite3.Result.Busy)
                {
                    // Only a busy result from the database and repository lookups outside the
                    // inner block returns true and makes SyncHyperlinkForDocument try again. Every
                    // other SQLite error propagates and ends the run.
                    _logger.Warn(
                        $"This is an expected exception: Hyperlink synchronization failed because the Database is currently locked. Retry.");
                    return true;
                }

                _logger.Error(
                    $"This is an expected exception, Hyperlink synchronization failed with unexpected output: {ex}");
                throw;
            }
            catch (Exception ex)
            {
                // Non-SQLite failures are logged and rethrown, ending the run. A cancellation
                // thrown after the save also passes through here, so it is logged as an error
                // before propagating.
                _logger.Error(ex.GetType() + "Message :" + ex.Message);
                _logger.Debug($"{ex.StackTrace}");
                _logger.Error("Error occured while syncing document hyperlinks");
                throw;
            }
        }

        private async Task<string> BuildHyperlinkJsonUri(Document document)
        {
            var storageInfo =
                await _projectService.GetStorageInfo(document.ProjectId).ConfigureAwait(false);

            // The download URL is built from the project's storage info, fetched per document.
            return document.GetDocumentHyperlinkUrl(storageInfo);
        }

        public static IEnumerable<Hyperlink> DeserializeJsonStringToHyperlink(Guid documentId, string jsonString)
        {
            var hyperlinks = LannoDorMvxJsonConverter.Deserialize<List<ExtractedHyperlinkData>>(jsonString);
            
            // The result is a lazy projection, so each enumeration calls CreateHyperlink anew. The
            // count logged in GetHyperlink and the caller's array come from separate passes.
            return hyperlinks.Select(x => Hyperlink.CreateHyperlink(documentId, x, false));
        }

        private async Task<IEnumerable<Hyperlink>> GetHyperlink(
            Document document, 
            string jsonFilePathInArchive = null)
        {
            // Documents that aren't parsed, or whose hyperlink size is zero, get null and no JSON
            // is fetched for them.
            if (!document.HyperlinksParsed || (document.HyperlinksParsed && document.HyperlinksSize == 0))
            {
                return null;
            }

            // A non-null archive path reads the JSON locally. Otherwise the storage URL is built
            // and the JSON is downloaded through the generic client.
            var getJsonTask = jsonFilePathInArchive != null
                ? jsonFilePathInArchive.GetArchivedJsonContent()
                : (await BuildHyperlinkJsonUri(document))
                .GetDownloadedJsonContent((u, s) => _genericClient.DownloadToStream(u, s));

            var hyperlinkJsonString = await getJsonTask.ConfigureAwait(false);

            // An empty or missing payload also yields null, the same as the no-hyperlinks case
            // above.
            if (string.IsNullOrEmpty(hyperlinkJsonString))
            {
                _logger.Warn($"There are no hyperlink entries for document {document.Id}");
                return null;
            }

            var hyperlinks = DeserializeJsonStringToHyperlink(document.Id, hyperlinkJsonString);

            _logger.Debug($"adding {hyperlinks.Count()} hyperlink entries to database");

            return hyperlinks;
        }

        private List<Document> GetOnlineDocumentsToSyncForProject(List<Document> allDocuments, List<DownloadedItem> offlineItems)
        {
            // While disconnected no document counts as online, so only archived documents are
            // saved.
            if (!_connectivityService.IsConnected)
            {
                return [];
            }
            
            var offlineIds = offlineItems.Select(item => item.Id);
            return allDocuments.FindAll(d => !(d.ParentFolderId.HasValue && offlineIds.Contains(d.ParentFolderId.Value))
                                             && !offlineIds.Contains(d.Id));
        }

        private List<Document> GetOfflineDocumentsToSyncForProject(List<Document> allDocuments,
            List<DownloadedItem> offlineItems)
        {
            // Only finished downloads count here, unlike the online split, which excludes a
            // document on any downloaded-item row.
            var offlineIds = offlineItems
                .Where(item => item.Status == DownloadStatus.Completed)
                .Select(item => item.Id);
            
            return allDocuments.FindAll(d => (d.ParentFolderId.HasValue && offlineIds.Contains(d.ParentFolderId.Value))
                                             || offlineIds.Contains(d.Id));
        }

        public async Task CleanUp(Account account, List<Document> deletedDocuments)
        {
            // Works on the given account's database rather than the current one, and takes no
            // token, so cancelling Sync doesn't affect it.
            var userDb = await _db.GetUserDatabase(account, true);
            IRepository<Hyperlink> hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
            
            await DeleteExistingEntriesOfDocuments(hyperlinkRepo, deletedDocuments);
        }
    }
}
