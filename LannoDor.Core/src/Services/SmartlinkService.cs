/*
 * Keeps the local store of smartlinks (links attached to documents) in step with the document
 * server, and creates, updates and deletes single smartlinks. Syncing reads each document's last
 * sync state, asks the server only for changes since then, records the new sync state, and passes
 * the collected links to the merge service for saving. Create, update and delete each call the
 * server first and write to the user's local database only after the server reports success, so a
 * failed call throws and leaves local rows untouched. Every operation opens the user database of
 * the current account, except CleanUp, which uses the account it is given.
 */
using System.Linq.Expressions;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Database;
using LannoDor.Database.Extensions;
using LannoDor.Logging;
using LannoDor.Settings;

namespace LannoDor.Core.Services
{
    public class SmartlinkService : ISmartlinkService
    {
        private readonly IDocumentServiceClient _documentServiceClient;
        private readonly IAccountService _accountService;
        private readonly IDatabaseService _db;
        private readonly IDocumentService _documentService;
        private readonly IConnectivityService _connectivityService;
        private readonly MergeCalloutsService _mergeService;
        private readonly ILogger _logger;
        /// <summary>
        /// The most recent sync started by Sync(IEnumerable&lt;Guid&gt;), kept so that overlapping
        /// callers await one running task instead of starting a second sync.
        /// </summary>
        private Task _currentSync;

        public SmartlinkService(IDocumentServiceClient documentServiceClient, IAccountService accountService, IDatabaseService databaseService,
            IDocumentService documentService, IConnectivityService connectivityService, MergeCalloutsService mergeService, ILoggerFactory loggerFactory)
        {
            _documentService = documentService;
            _db = databaseService;
            _accountService = accountService;
            _documentServiceClient = documentServiceClient;
            _connectivityService = connectivityService;
            _mergeService = mergeService;
            _logger = loggerFactory.GetLogger<SmartlinkService>();
        }

        /// <summary>
        /// Runs a sync for one document directly and does not share or replace _currentSync, so it
        /// can run alongside a sync of many documents.
        /// </summary>
        public async Task Sync(Guid documentId)
        {
            if (!_connectivityService.IsConnected)
            {
                return;
            }

            await SyncSmartlinksInternal(new List<Guid>() {documentId});
        }

        public async Task Sync(IEnumerable<Guid> documentIds = null)
        {
            if (!_connectivityService.IsConnected)
            {
                return;
            }

            // A new sync starts when there is no previous task or it has finished, faulted or been
            // cancelled. While one is still running, callers await that task whatever ids they
            // pass, so their own ids are not synced by this call.
            if (_currentSync is not { IsCompleted: false, IsFaulted: false } || _currentSync.IsCanceled)
            {
                _currentSync = SyncSmartlinksInternal(documentIds);
            }

            await _currentSync;
        }

        private async Task SyncSmartlinksInternal(IEnumerable<Guid> documentIds)
        {   
            // A null argument means every downloaded document is synced.
            var ids = documentIds?.ToArray() ?? await _documentService.GetAllDownloadedItemsDocumentIds();
            var documentCount = ids.Count; 
            
            // An empty id list ends the sync before the database or the server is used.
            if (documentCount == 0)
            {
                return;
            }
            
            _logger.Trace($"Sync started for {documentCount} documents");

            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var docSmartlinkSyncInfo = await userDb.GetRepository<DocumentSmartlinkSyncInfo>();
            var documentSmartlinkSyncInfos = new List<DocumentSmartlinkSyncInfo>();

            var smartlinksRepresentation = new SmartlinksRepresentation();
            var IsSuccessful = false;

            // Several documents go through the batched, paged endpoint, and a single document uses
            // the per-document endpoint. Both build the same representation and list of sync
            // infos.
            if (documentCount > 1)
            {
                // The ids are passed to ToListAsync with a filter built from them, so only the
                // sync state of the requested documents is loaded.
                var syncInfos = await docSmartlinkSyncInfo.AsQueryable().ToListAsync(ids,
                    (query, list) => query.Where(info => list.Contains(info.DocumentId)));

                var request = new SyncDocumentRequest();
                foreach (var docId in ids)
                {
                    var syncInfo = syncInfos.FirstOrDefault(x => x.DocumentId == docId);
                    request.Documents.Add(new SyncDocumentRequest.DocumentToSync
                    {
                        DocumentId = docId,
                        ModifiedSince = syncInfo?.RowVersion != null ? null : syncInfo?.LastSynced,
                        RowVersion = syncInfo?.RowVersion,
                    });
                }

                // Requests are split into pages of Constants.Requests.PageSize. With a page size
                // of 50 and 120 documents, i runs 0, 1, 2 and sends pages of 50, 50 and 20.
                for (var i = 0; i * Constants.Requests.PageSize < request.Documents.Count; i++)
                {
                    var pagedRequest = new SyncDocumentRequest();
                    pagedRequest.Documents = request.Documents.Skip(i * Constants.Requests.PageSize).Take(Constants.Requests.PageSize).ToArray();
                    
                    var response = await _documentServiceClient.GetSmartlinksForDocuments(pagedRequest);
                    IsSuccessful = response.IsSuccessful;
                    if (response.IsSuccessful)
                    {
                        // Links already gathered from earlier pages are removed from this page's
                        // payload by Id before it is appended, so a link returned for documents on
                        // two pages is kept once.
                        var hyperlinkId = smartlinksRepresentation.Hyperlinks.Select(h => h.Id).ToList();
                        response.Payload.Hyperlinks.RemoveAll(h => hyperlinkId.Contains(h.Id));
                        smartlinksRepresentation.Hyperlinks.AddRange(response.Payload.Hyperlinks);

                        // Each document on a successful page is stamped with that response's
                        // request date and row version, to be sent on the next sync.
                        documentSmartlinkSyncInfos.AddRange(pagedRequest
                            .Documents.Select(d => new DocumentSmartlinkSyncInfo
                            {
                                DocumentId = d.DocumentId, LastSynced = response.Payload.RequestDate,
                                RowVersion = response.Payload.RowVersion
                            }));
                    }
                    else
                    {
                        // A failed page stops paging and leaves IsSuccessful false. The method
                        // then returns before saving anything, so results from earlier successful
                        // pages are dropped as well.
                        break;
                    }
                }
            }
            else
            {
                var documentId = ids.First();
                var syncInfo = await docSmartlinkSyncInfo.AsQueryable().Where(x => x.DocumentId == documentId)
                    .FirstOrDefaultAsync();
                // Same rule as the batched path: a known row version replaces the modified-since
                // date.
                var modifiedSince = syncInfo?.RowVersion != null ? null : syncInfo?.LastSynced;
                var rowVersion = syncInfo?.RowVersion;
                var response =
                    await _documentServiceClient.GetSmartlinksForDocument(documentId, rowVersion, modifiedSince);

                IsSuccessful = response.IsSuccessful;

                if (IsSuccessful)
                {
                    smartlinksRepresentation = response.Payload;
                    documentSmartlinkSyncInfos = ids.Select(d => new DocumentSmartlinkSyncInfo
                    {
                        DocumentId = d, LastSynced = response.Payload.RequestDate,
                        RowVersion = response.Payload.RowVersion
                    }).ToList();
                }
            }

            // On failure the stored sync state is not advanced, so the next sync asks for the same
            // range again.
            if (!IsSuccessful)
            {
                _logger.Error($"Failure when requesting smartlinks");
                return;
            }
            _logger.Trace($"Received {smartlinksRepresentation.Hyperlinks.Count} smartlinks");

            // Sync state is written before the merge runs, so a successful response with no links
            // still moves the next sync forward.
            await docSmartlinkSyncInfo.InsertOrUpdateAll(documentSmartlinkSyncInfos);

            var modified = smartlinksRepresentation.Hyperlinks.Any();
            if (!modified)
            {
                _logger.Trace("Already up to date or no smartlinks");
                return;
            }
            
            // Null entries are filtered out before the links are handed to the merge service for
            // saving.
            await _mergeService.MergeAndSaveSmartlinks(smartlinksRepresentation.Hyperlinks.Where((h) => h != null).ToArray());

            _logger.Trace("Sync completed");
        }

        /// <summary>
        /// Builds a smartlink whose position and size are halved and then divided by the document's
        /// width or height. For example, X = 400 on a document 1000 wide gives 400 / 2 / 1000 =
        /// 0.2. The division is done in float, so a zero width or height yields infinity or NaN
        /// rather than an exception.
        /// </summary>
        private Smartlink GetSmartlinkToSave(ParsedHyperlink parsedHyperlink, Document document)
        {
            const float factor = 2f;
            var x = parsedHyperlink.X / factor;
            var y = parsedHyperlink.Y / factor;
            var width = parsedHyperlink.Width / factor;
            var height = parsedHyperlink.Height / factor;

            var hyperlinkToSave = new Smartlink()
            {
                Id = parsedHyperlink.Id,
                DocumentId = parsedHyperlink.SourceDocumentId,
                Rotation = parsedHyperlink.Rotation,
                X = x / document.Width,
                Y = y / document.Height,
                Width = width / document.Width,
                Height = height / document.Height,
                Text = parsedHyperlink.RawText,
                HyperlinkType = parsedHyperlink.HyperlinkType,
                HyperlinkShape = parsedHyperlink.HyperlinkShape,
                IsActive = true,
                IsSmartlink = true
            };

            return hyperlinkToSave;
        }

        public async Task<ParsedHyperlink> CreateHyperlink(ParsedHyperlink hyperlink, Document document)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var smartlinkRepo = await userDb.GetRepository<Smartlink>();
            var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();

            var hyperlinkToSave = GetSmartlinkToSave(hyperlink, document);
            // The smartlink is sent to the server before any local write, so a rejected create
            // leaves the local database unchanged.
            var serverResult = await _documentServiceClient.CreateSmartlink(hyperlinkToSave);
            if (!serverResult.IsSuccessful)
            {
                // A failure with an exception logs it and rethrows it. A failure without one
                // throws a generic "Bad Request" exception.
                if (serverResult.Exception != null)
                {
                    serverResult.Exception.LogException();
                    throw serverResult.Exception;
                }

                throw new Exception("Bad Request");
            }

            // The local hyperlink is saved as a smartlink's link, and the smartlink row as built from
            // the parsed input.
            await hyperlinkRepo.Insert(Hyperlink.CreateHyperlink(hyperlinkToSave.DocumentId, hyperlinkToSave,
                isSmartlink: true));
            await smartlinkRepo.Insert(hyperlinkToSave);
            // The caller's parsed hyperlink is returned as given. The normalised coordinates exist
            // only in the saved rows.
            return hyperlink;
        }

        public async Task<ParsedHyperlink> UpdateHyperlink(Guid hyperlinkId, string targetDocumentName)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var smartlinkRepo = await userDb.GetRepository<Smartlink>();
            var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
            var documentRepo = await userDb.GetRepository<Document>();
            // The loaded hyperlink is turned into a link to the target document and marked as a
            // smartlink. These changes stay in memory until the server accepts the pending
            // smartlink built from it.
            var hyperlink = await hyperlinkRepo.Find(hyperlinkId);
            hyperlink.HyperlinkType = HyperlinkType.Link;
            hyperlink.Text = targetDocumentName;
            hyperlink.IsSmartlink = true;
            var smartlink = Smartlink.CreateSmartlink(hyperlink.DocumentId, hyperlink, isPending: true);

            var serverResult = await _documentServiceClient.UpdateSmartlink(smartlink);
            if (!serverResult.IsSuccessful)
            {
                serverResult.Exception.LogException();
                throw serverResult.Exception;
            }

            // Local writes happen only after the server update succeeds: the smartlink is inserted
            // or replaced, then the hyperlink row is updated.
            await smartlinkRepo.InsertOrUpdate(smartlink);
            await hyperlinkRepo.Update(hyperlink);
            var document = await documentRepo.Find(hyperlink.DocumentId);

            // The result is built against the current revisions of documents in the same project
            // and the same parent folder as the link's source document.
            var allDocumentsInSearchableArea = await documentRepo.List(x =>
                x.ProjectId == document.ProjectId && x.ParentFolderId == document.ParentFolderId &&
                x.IsCurrentRevision);

            return HyperlinkHelper.Build(hyperlink, document, allDocumentsInSearchableArea, 2);
        }

        public async Task DeleteSmartlink(Guid hyperlinkId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();

            var hyperlink = await hyperlinkRepo.Find(hyperlinkId);
            
            // An unknown id is ignored rather than treated as an error.
            if (hyperlink == null)
                return;

            // The array is typed as Hyperlink[], so this calls the private overload that talks to
            // the server.
            await DeleteSmartlinks(hyperlink.DocumentId, new [] { hyperlink });
        }

        public async Task DeleteSmartlinks(Guid documentId, IEnumerable<HyperlinkViewModel> hyperlinkViewModels)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
            var smartlinkRepo = await userDb.GetRepository<Smartlink>();
            var hyperlinkIds = hyperlinkViewModels.Select(x => x.Hyperlink.Id);
            // Only view models whose hyperlink still exists locally are kept. If none are found,
            // nothing is sent to the server.
            var hyperlinks = await hyperlinkRepo.AsQueryable()
                .Where(x => hyperlinkIds.Contains(x.Id))
                .ToListAsync();

            if (!hyperlinks.Any())
                return;
            
            await DeleteSmartlinks(documentId, hyperlinks);
        }

        private async Task DeleteSmartlinks(Guid documentId, IEnumerable<Hyperlink> hyperlinks)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account);
            var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
            var smartlinkRepo = await userDb.GetRepository<Smartlink>();

            // Each hyperlink is wrapped in a non-pending smartlink record. The same records form
            // the server request and are then stored locally.
            var smartlinks =
                hyperlinks.Select(h => Smartlink.CreateSmartlink(h.DocumentId, h, isPending: false)).ToArray();
            var request = new DeleteSmartlinksRequest() {Smartlinks = smartlinks};

            // The server delete runs first, so when it fails the exception is thrown and no local
            // row is touched.
            var serverResult = await _documentServiceClient.DeleteSmartlinks(documentId, request);
            if (!serverResult.IsSuccessful)
            {
                serverResult.Exception.LogException();
                throw serverResult.Exception;
            }

            // The smartlink records are upserted and the hyperlink rows are deleted by Id, in that
            // order.
            await smartlinkRepo.InsertOrUpdateAll(smartlinks);
            await hyperlinkRepo.DeleteAll(hyperlinks, x => x.Id);
        }

        public async Task CleanUp(Account account, List<Document> deletedDocuments)
        {
            var userDb = await _db.GetUserDatabase(account);
            var smartlinkRepo = await userDb.GetRepository<Smartlink>();
            // Removes smartlinks whose DocumentId matches the Id of any deleted document, in the
            // given account's database rather than the current account's.
            await smartlinkRepo.DeleteAll(deletedDocuments, p => p.Id, "DocumentId");
        }
    }
}
