/*
 * Builds and queries a full-text search index of the words on document sheets for a project. A
 * sync reads the project's unsaved documents from the user database, splits them into offline
 * documents (text read from downloaded archives) and online documents (text downloaded, only while
 * connected), deletes their old index rows and inserts fresh rows into the search database. Each
 * document is then flagged as saved so later syncs skip it. Progress goes out through the
 * SyncStatus observable, and the end of the preparation phase is signalled through the
 * search-dialog observable. Search turns keyword patterns into FTS5 MATCH queries against the same
 * table, scoped to the project and optionally to a document and page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Helpers;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Search;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Threading;
using LannoDor.Database;
using LannoDor.Database.Extensions;
using LannoDor.Logging;
using LannoDor.Settings;
using SheetText = LannoDor.Client.Entities.SheetText;
using Task = System.Threading.Tasks.Task;

namespace LannoDor.Core.Services
{
    public class SheetTextService : ISheetTextService
    {
        /// <summary>
        /// Estimated bytes per indexed word, multiplied by NumberOfWords in
        /// EstimateFTSDatabaseSize.
        /// </summary>
        private const double _dbRowSizeInBytes = 100;

        /// <summary>
        /// Replaced with a new source at the start of every sync; CancelRunningSyncTask cancels it,
        /// which stops the sync that captured its token at its next check.
        /// </summary>
        private CancellationTokenSource? _textSyncToken;

        /// <summary>
        /// Resolved from the container on first use; only the offline path, which reads text from
        /// downloaded archives, needs it.
        /// </summary>
        private readonly Lazy<IDocumentDownloadService> _documentDownloadService = new(Mvx.IoCProvider!.Resolve<IDocumentDownloadService>);

        private readonly IAccountService _accountService;

        private readonly IProjectService _projectService;

        private readonly IDatabaseService _db;

        private readonly IAsyncAlert _asyncAlert;

        private readonly IConnectivityService _connectivityService;

        private readonly IMvxPluralLanguageBinder _languageBinder;

        private readonly ILogger _logger;

        /// <summary>
        /// Serializes inserts into the search table, since a chained sync and an earlier one can
        /// overlap.
        /// </summary>
        private readonly AsyncLock _syncTextContentLock = new();

        private readonly IGenericClient _genericClient;

        private readonly IMvxMainThreadAsyncDispatcher _mainDispatcher;

        /// <summary>
        /// The latest sync, or a chain of syncs; IsCurrentSyncCompleted and
        /// SyncSheetTextForOnlineDocuments inspect it.
        /// </summary>
        private Task? _currentSyncTask;

        /// <summary>
        /// Set only by the suspend choice of the disk-full prompt, and nothing in this class sets
        /// it back, so CanIndexSheetText returns false for the rest of this instance's life.
        /// </summary>
        private bool _syncIsSuspended;

        public System.IObservable<SyncStatusStrings> SyncStatus => _syncStatus;

        /// <summary>
        /// A BehaviorSubject replays its latest value to new subscribers, so a view subscribing
        /// mid-sync sees the current status at once; null means no status.
        /// </summary>
        public ISubject<SyncStatusStrings> _syncStatus = new BehaviorSubject<SyncStatusStrings>(null);

        /// <summary>
        /// Starts false and becomes true once a sync's preparation phase ends, whatever the
        /// outcome; ResetGetAndObserveSearchTextDialogResponse sets it back to false.
        /// </summary>
        private ISubject<bool> _searchTextDialogResponse = new BehaviorSubject<bool>(false);

        public SheetTextService(
            IAccountService accountService,
            IProjectService projectService,
            IDatabaseService databaseService,
            IMvxPluralLanguageBinder languageBinder,
            IAsyncAlert asyncAlert,
            IMvxMainThreadAsyncDispatcher mainDispatcher,
            IGenericClient genericClient,
            IConnectivityService connectivityService,
            ILoggerFactory loggerFactory)
        {
            _db = databaseService;
            _accountService = accountService;
            _projectService = projectService;
            _languageBinder = languageBinder;
            _asyncAlert = asyncAlert;
            _genericClient = genericClient;
            _mainDispatcher = mainDispatcher;
            _connectivityService = connectivityService;
            _logger = loggerFactory.GetLogger<ISheetTextService>();
        }

        public System.IObservable<bool> GetAndObserveSearchTextDialogResponse() => _searchTextDialogResponse;

        public void ResetGetAndObserveSearchTextDialogResponse() => _searchTextDialogResponse.OnNext(false);

        /// <summary>
        /// True when no sync was ever started or the latest one has finished by success, fault or
        /// cancellation.
        /// </summary>
        public bool IsCurrentSyncCompleted()
        {
           return _currentSyncTask == null || _currentSyncTask.IsCompleted || _currentSyncTask.IsFaulted || _currentSyncTask.IsCanceled;
        }

        /// <summary>
        /// Text search counts as enabled when the project exists in the user database and is
        /// active.
        /// </summary>
        public async Task<bool> IsTextSearchEnableForProject(Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account!).ConfigureAwait(false);
            var projectRepo = await userDb.GetRepository<Project>();
            var project = await projectRepo.Get(p => p.Id == projectId && p.IsActive);

            return project != null;
        }

        /// <summary>
        /// A NotSet search setting still passes here; the enable prompt in
        /// ActivateSearchAndReturnSelectionPopup decides it later.
        /// </summary>
        public async Task<bool> CanIndexSheetText(Guid projectId)
        {
            if (_syncIsSuspended)
            {
                return false;
            }

            var userDb = await _db.GetUserDatabase(_accountService.Account!).ConfigureAwait(false);
            var projectSettings = await _projectService.GetSettings(projectId);
            return await IsTextSearchEnableForProject(projectId)
                && projectSettings.SearchSetting != ProjectSearchSetting.Disabled;
        }

        /// <summary>
        /// Cancels any running sync first, so at most one chain of work is live per call.
        /// </summary>
        public async Task SyncSheetTextForOnlineDocuments(Guid projectId)
        {
            CancelRunningSyncTask();

            _textSyncToken = new CancellationTokenSource();
            var token = _textSyncToken.Token;

            // If the previous sync has not finished yet, the new one is queued behind it with
            // ContinueWith, which runs whether the previous task succeeded, failed or was
            // canceled; isPreparing false skips the starting status text.
            if (_currentSyncTask != null && !IsCurrentSyncCompleted())
            {
                _currentSyncTask = _currentSyncTask.ContinueWith(
                    _ => SyncSheetTextForDocuments(projectId, isPreparing: false, token)).Unwrap();
            }
            else
            {
                // Nothing is running, so the sync starts now and shows the starting status.
                _currentSyncTask = SyncSheetTextForDocuments(projectId, isPreparing: true, token);
            }

            await _currentSyncTask;
        }

        /// <summary>
        /// Unlike a sync, this counts documents whose text is already saved, so it estimates the
        /// whole index for the project rather than what is left to sync.
        /// </summary>
        public async Task<long> EstimateDBSize(Guid projectId, bool onlyLastRevision = true)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account!);
            var documentRepo = await userDb.GetRepository<Document>();
            var documentsToSync = await documentRepo.ListWithRowIds<DocumentWithRowId>(d => d.ProjectId == projectId && d.IsActive && d.TextExtracted
                && (!onlyLastRevision || d.IsCurrentRevision));

            return EstimateFTSDatabaseSize(documentsToSync);
        }


        /// <summary>
        /// Has two phases: a preparation phase inside try, which may stop early and always clears
        /// the status when it does, and an insert phase that runs only when preparation completed.
        /// The locals are declared before try so that the insert phase can use them.
        /// </summary>
        private async Task SyncSheetTextForDocuments(Guid projectId, bool isPreparing, CancellationToken token = default)
        {
            IRepository<Document> documentRepo;
            List<FolderWithRowId> folders;
            ProjectWithRowId? project;
            List<DocumentWithRowId> onlineDocuments;
            List<DocumentWithRowId> offlineDocuments;

            try
            {
                // Stops when sync is suspended, the project is inactive or its search setting is
                // Disabled.
                if (!await CanIndexSheetText(projectId))
                {
                    UpdateSyncStatusObservable();
                    return;
                }

                token.ThrowIfCancellationRequested();

                var userDb = await _db.GetUserDatabase(_accountService.Account!);
                var searchDb = await _db.GetSearchDatabase(_accountService.Account!);

                // Without a search database there is nowhere to write, so the sync ends and the
                // status is cleared.
                if (searchDb is null)
                {
                    UpdateSyncStatusObservable();
                    return;
                }

                var projectRepo = await userDb.GetRepository<Project>();
                var folderRepo = await userDb.GetRepository<Folder>();
                var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();
                documentRepo = await userDb.GetRepository<Document>();

                // The project setting decides whether older revisions are indexed too.
                var syncOnlyLastRevision = (await _projectService.GetSettings(projectId)).SyncSearchOnlyLastRevision;
                
                var documentsToSync = await GetAllDocumentsToSync(documentRepo, projectId, syncOnlyLastRevision);

                if (documentsToSync.None())
                {
                    UpdateSyncStatusObservable();
                    return;
                }

                token.ThrowIfCancellationRequested();
            
                
                // Only the parent folders of the documents being synced are loaded; their row ids
                // are stored on every index row.
                var folderIds = documentsToSync.Select(d => d.ParentFolderId).Distinct();
                folders = await folderRepo.ListWithRowIds<FolderWithRowId, Guid?>(folderIds, ids => f => ids.Contains(f.Id), token);

                project = await projectRepo.GetWithRowId<ProjectWithRowId>(projectId);

                var offlineItems = await GetOfflineItemIds(projectId);

                // Both lists come from the same downloaded-item list; see the two filter methods
                // for which documents each takes.
                onlineDocuments = GetOnlineDocumentsToSyncForProject(documentsToSync, offlineItems);
                offlineDocuments = GetOfflineDocumentsToSyncForProject(documentsToSync, offlineItems);

                token.ThrowIfCancellationRequested();

                // Ends when neither list has documents or the user declines the enable prompt. The
                // size shown in the prompt counts only online documents.
                if ((onlineDocuments.None() && offlineDocuments.None())
                    || !await ActivateSearchAndReturnSelectionPopup(projectId, sizeInBytes: EstimateFTSDatabaseSize(onlineDocuments)))
                {
                    UpdateSyncStatusObservable();
                    return;
                }

                if (isPreparing)
                {
                    UpdateSyncStatusObservable(textId: "starting_text_sync", shortTextId: "starting_text_sync_short");
                }
            }
            finally
            {
                // Runs on every exit from preparation, including early returns and a thrown
                // cancellation, so whoever waits on the dialog response is always released.
                _searchTextDialogResponse.OnNext(true);
            }

            token.ThrowIfCancellationRequested();

            // Reached only when preparation ran to its end.
            await SyncTextForDocuments(documentRepo, onlineDocuments, offlineDocuments, folders, project, token);

            // Clears the progress text once every document is done.
            UpdateSyncStatusObservable();
        }

        private async Task<List<DocumentWithRowId>> GetAllDocumentsToSync(IRepository<Document> documentRepo, Guid projectId, bool onlyLastRevision)
        {
            // Selects only active documents whose text was extracted but not yet saved into the
            // index, optionally limited to current revisions.
            return await documentRepo.ListWithRowIds<DocumentWithRowId>(
                d => d.ProjectId == projectId && d.IsActive && !d.IsTextSaved && d.TextExtracted
                    && (!onlyLastRevision || d.IsCurrentRevision));
        }

        private async Task SyncTextForDocuments(
            IRepository<Document> documentRepo,
            List<DocumentWithRowId> onlineDocuments,
            List<DocumentWithRowId> offlineDocuments,
            List<FolderWithRowId> folders,
            ProjectWithRowId? project,
            CancellationToken token = default)
        {
            // The null-forgiving operator relies on the preparation phase having already returned
            // when the search database was null.
            var searchDb = (await _db.GetSearchDatabase(_accountService.Account!))!;
            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();

            token.ThrowIfCancellationRequested();

            // Offline documents come after online ones in this array, but the order matters only
            // for deletion and the count.
            var documentsToProcess = onlineDocuments.Concat(offlineDocuments).ToArray();

            // Deleting first keeps the rows re-inserted below from duplicating rows of an earlier,
            // partial sync of the same documents.
            await DeleteExistingEntriesOfDocuments(sheetTextRepo, documentsToProcess, token);

            token.ThrowIfCancellationRequested();

            var documentLeftCount = documentsToProcess.Length;
            UpdateSyncStatusObservable(documentLeftCount, "sync_document_left", "sync_document_left_short");

            // Decrements the shared counter after each document; e.g. with 3 documents the status
            // goes 3, 2, 1, and the final call with 0 takes the non-plural branch of
            // UpdateSyncStatusObservable.
            void UpdateStatusHandler()
                => UpdateSyncStatusObservable(--documentLeftCount, "sync_document_left", "sync_document_left_short");

            // Offline documents are indexed before online ones, and both share one counter.
            await SyncTextForOfflineDocuments(documentRepo, sheetTextRepo, offlineDocuments, folders, project, token, UpdateStatusHandler);
            await SyncTextForOnlineDocuments(documentRepo, sheetTextRepo, onlineDocuments, folders, project, token, UpdateStatusHandler);
        }

        private Task SyncTextForOfflineDocuments(
            IRepository<Document> documentRepo,
            IFTSRepository<SheetText.SheetText> sheetTextRepo,
            List<DocumentWithRowId> documents,
            List<FolderWithRowId> folders,
            ProjectWithRowId? project,
            CancellationToken token,
            Action updateStatusHandler)
        {
            // Offline documents read their text JSON from the downloaded archive of the document.
            return SyncTextForDocuments(documentRepo, sheetTextRepo, documents, folders, project, token, updateStatusHandler,
                document => _documentDownloadService.Value.GetFilePathFromArchive(document.Id, document.GetDocumentSheetTextFileName()));
        }

        private Task SyncTextForOnlineDocuments(
            IRepository<Document> documentRepo,
            IFTSRepository<SheetText.SheetText> sheetTextRepo,
            List<DocumentWithRowId> documents,
            List<FolderWithRowId> folders,
            ProjectWithRowId? project,
            CancellationToken token,
            Action updateStatusHandler)
        {
            // A null path makes GetSheetText download the JSON from the project's storage.
            return SyncTextForDocuments(documentRepo, sheetTextRepo, documents, folders, project, token, updateStatusHandler, _ => null);
        }

        private async Task SyncTextForDocuments(
            IRepository<Document> documentRepo,
            IFTSRepository<SheetText.SheetText> sheetTextRepo,
            List<DocumentWithRowId> documents,
            List<FolderWithRowId> folders,
            ProjectWithRowId? project,
            CancellationToken token,
            Action updateStatusHandler,
            Func<Document, string?> jsonPathProvider)
        {
            foreach (var document in documents)
            {
                // The provider picks the source: a path in the archive, or null for a download.
                var jsonFilePath = jsonPathProvider(document);

                // The folder must match both the document's parent id and its project. A document
                // without a parent folder matches none, and GetSheetText then stores a null
                // FolderRowId.
                var folder = folders.Find(f => f.Id == document.ParentFolderId && f.ProjectId == document.ProjectId);

                // Fetching, parsing and inserting are done one document at a time, so at most one
                // document's text is held in memory here.
                var sheetTexts = await GetSheetText(project!, document, folder!, jsonFilePath).ToArrayAsync();

                await SyncTextForDocument(documentRepo, sheetTextRepo, token, document, sheetTexts);

                // Counts the document as done even when it had no text to insert.
                updateStatusHandler();
            }
        }

        private async Task SyncTextForDocument(
            IRepository<Document> documentRepo,
            IFTSRepository<SheetText.SheetText> sheetTextRepo,
            CancellationToken token,
            Document document,
            SheetText.SheetText[]? sheetTexts)
        {
            bool errorRetry;
            // Retries the same document while SyncTextContentOfDocument reports a retry. This
            // happens after the user picks retry on a full disk.
            // Cancellation is the only other way out of the loop.
            do
            {
                errorRetry = await SyncTextContentOfDocument(sheetTextRepo, documentRepo, document, token, sheetTexts);

                // When the disk-full prompt chose to suspend or disable, the token has been
                // canceled, so this throws and ends the whole sync instead of moving to the next
                // document.
                token.ThrowIfCancellationRequested();
            }
            while (errorRetry);
        }

        /// <summary>
        /// Returns whether syncing may go on. The prompt appears only while the setting is NotSet
        /// and the estimate is above zero. E.g. when only offline documents remain, the estimate is
        /// 0, no prompt appears, NotSet is not Normal, so the sync stops.
        /// </summary>
        private async Task<bool> ActivateSearchAndReturnSelectionPopup(Guid projectId, long sizeInBytes)
        {
            var projectSettings = await _projectService.GetSettings(projectId);

            if (projectSettings.SearchSetting == ProjectSearchSetting.NotSet && sizeInBytes > 0)
            {
                bool result = await _asyncAlert.ShowSystem(
                    Localize("sheet_text_sync_enable_prompt_title"),
                    string.Format(Localize("sheet_text_sync_enable_prompt_message"), Environment.NewLine, FileSizeHelper.SizeSuffixFromBytes(sizeInBytes)),
                    Localize("sheet_text_sync_enable_prompt_enable"),
                    Localize("sheet_text_sync_enable_prompt_disable"));

                // The answer is stored, so later syncs never prompt again for this project.
                projectSettings.SearchSetting = result
                    ? ProjectSearchSetting.Normal
                    : ProjectSearchSetting.Disabled;

                await _projectService.SetSettings(projectSettings);
            }

            return projectSettings.SearchSetting == ProjectSearchSetting.Normal;
        }

        /// <summary>
        /// Returns true only when the user picks retry; the other two choices also cancel the
        /// running sync.
        /// </summary>
        private async Task<bool> HandleDiskFullError(Guid projectId)
        {
            bool retry = false;

            var promptResult = await _asyncAlert.ShowYesNoOrCancel(
                Localize("sheet_text_sync_full_title"),
                string.Format(Localize("sheet_text_sync_full_message"), Environment.NewLine),
                Localize("sheet_text_sync_full_retry"),
                Localize("sheet_text_sync_full_disable"),
                Localize("sheet_text_sync_full_suspend"));

            // Any other alert result leaves retry false, so the document is skipped without
            // changing settings.
            switch (promptResult)
            {
                case AlertResult.Yes:
                    retry = true;
                    break;
                case AlertResult.No:
                    // Disabling also removes all index rows of the project, through
                    // DisableTextSync.
                    await DisableTextSync(projectId);
                    break;
                // Suspending keeps the settings but blocks indexing and search until this service
                // is created again.
                case AlertResult.Cancel:
                    CancelRunningSyncTask(resetSyncStatus: true);
                    _syncIsSuspended = true;
                    break;
            }

            return retry;
        }

        private string Localize(string textId) => _languageBinder.GetText(textId);

        /// <summary>
        /// Cancels first so that a running sync stops before its rows are removed below.
        /// </summary>
        private async Task DisableTextSync(Guid projectId)
        {
            CancelRunningSyncTask(resetSyncStatus: true);
            var projectSettings = await _projectService.GetSettings(projectId);

            projectSettings.SearchSetting = ProjectSearchSetting.Disabled;
            // The settings save is not awaited; the cleanup below does not wait for it.
            _projectService.SetSettings(projectSettings).FireAndForget();

            // The loading overlay is shown on the main thread while every revision's index rows
            // are deleted and their documents are flagged as unsaved.
            await _mainDispatcher.ExecuteOnMainThreadAsync(async () =>
            {
                var loadingOverlay = Mvx.IoCProvider!.Resolve<ILoadingOverlay>();
                using (loadingOverlay.Show(showStatusBar: false, showOverlay: true, text: _languageBinder.GetText("loading_please_wait")))
                {
                    await this.CleanUpProjectSheetText(_accountService.Account!, projectId, true);
                }
            }, true);
        }

        /// <summary>
        /// Returns the downloaded items themselves, documents first and then folders; items of any
        /// other type are dropped.
        /// </summary>
        private async Task<List<DownloadedItem>> GetOfflineItemIds(Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account!).ConfigureAwait(false);
            var downloadItemRepo = await userDb.GetRepository<DownloadedItem>();

            var downloadedItems = await downloadItemRepo.List(item => item.ProjectId == projectId);

            var offlineIds = new List<DownloadedItem>();
            if (downloadedItems.Any())
            {
                offlineIds = downloadedItems.Where(item => item.Type == ItemType.Document).ToList();
                offlineIds.AddRange(downloadedItems.Where(item => item.Type == ItemType.Folder));
            }

            return offlineIds;
        }

        private List<DocumentWithRowId> GetOnlineDocumentsToSyncForProject(List<DocumentWithRowId> allDocuments, List<DownloadedItem> offlineItems)
        {
            // With no connection nothing can be downloaded, so no document is synced online.
            if (!_connectivityService.IsConnected)
            {
                return new List<DocumentWithRowId>();
            }

            // Any downloaded item counts here, whether or not all its documents are downloaded.
            var offlineIds = offlineItems.Select(item => item.Id);
            return allDocuments.FindAll(d =>
                !(d.ParentFolderId.HasValue && offlineIds.Contains(d.ParentFolderId.Value))
                && !offlineIds.Contains(d.Id));
        }

        private List<DocumentWithRowId> GetOfflineDocumentsToSyncForProject(List<DocumentWithRowId> allDocuments, List<DownloadedItem> offlineItems)
        {
            // Only items whose documents are all downloaded count. A document in a downloaded
            // folder whose flag is false lands in neither list during this sync.
            var offlineIds = offlineItems
                .Where(item => item.AllDocumentsAreDownloaded)
                .Select(item => item.Id);

            return allDocuments.FindAll(d =>
                (d.ParentFolderId.HasValue && offlineIds.Contains(d.ParentFolderId.Value))
                || offlineIds.Contains(d.Id));
        }

        private async Task DeleteExistingEntriesOfDocuments(IFTSRepository<SheetText.SheetText> sheetTextRepo, IEnumerable<DocumentWithRowId> documents, CancellationToken token = default)
        {
            // Rows are matched through their DocumentRowId column against each document's RowId.
            await sheetTextRepo.DeleteAll(documents, (DocumentWithRowId d) => d.RowId, nameof(SheetText.SheetText.DocumentRowId), token);
        }

        /// <summary>
        /// Cancels the token of the latest sync; with resetSyncStatus true it also clears the
        /// status text.
        /// </summary>
        public void CancelRunningSyncTask(bool resetSyncStatus = false)
        {
            _textSyncToken?.Cancel();

            if (resetSyncStatus)
            {
                UpdateSyncStatusObservable();
            }
        }

        private void UpdateSyncStatusObservable(int? documentLeftCount = default, string? textId = default, string? shortTextId = default)
        {
            // A null count fails this comparison, like 0, and takes the else branch. E.g. 5
            // formats the plural text for 5 with the number 5.
            if (documentLeftCount > 0)
            {
                SetDocumentTextSyncStatus(
                    string.Format(_languageBinder.GetPluralText(textId!, documentLeftCount.Value), documentLeftCount),
                    string.Format(_languageBinder.GetPluralText(shortTextId!, documentLeftCount.Value), documentLeftCount));
            }
            else
            {
                // Missing ids give a null status, which clears the text shown to the user.
                SetDocumentTextSyncStatus(
                    status: string.IsNullOrEmpty(textId) ? null : _languageBinder.GetText(textId),
                    shortStatus: string.IsNullOrEmpty(shortTextId) ? null : _languageBinder.GetText(shortTextId));
            }
        }

        /// <summary>
        /// Returns true only when the disk-full prompt asks for another try of this document; every
        /// other path returns false or throws.
        /// </summary>
        private async Task<bool> SyncTextContentOfDocument(
            IFTSRepository<SheetText.SheetText> sheetTextRepo, IRepository<Document> documentRepo,
            Document document,
            CancellationToken? token,
            IEnumerable<SheetText.SheetText> sheetTexts)
        {
            try
            {
                // A document without words counts as saved without inserting anything. A document
                // with words whose text was missing stays unsaved, so a later sync picks it up
                // again.
                bool textSaved = document.NumberOfWords == 0;
                if (sheetTexts != null)
                {
                    token?.ThrowIfCancellationRequested();
                    textSaved = true;

                    // Only the insert itself is held under the lock.
                    using (await _syncTextContentLock.LockAsync())
                    {
                        await sheetTextRepo.InsertAll(sheetTexts.ToList());
                    }
                }

                // The document row is written only when its flag actually changes.
                if (document.IsTextSaved != textSaved)
                {
                    token?.ThrowIfCancellationRequested();
                    document.IsTextSaved = textSaved;
                    await documentRepo.Update(document);
                }

                return false;
            }
            catch (SQLite.SQLiteException se) when (se.Result == SQLite.SQLite3.Result.Full)
            {
                // A full database hands the choice to the user: retry, disable search for the
                // project, or suspend syncing.
                return await HandleDiskFullError(document.ProjectId);
            }
            catch (SQLite.SQLiteException e)
            {
                // Other SQLite errors are logged and the document is skipped; any flag that was
                // not updated keeps it selectable for the next sync.
                _logger.Log(LogLevel.Error, e, "Unhandled SQLite error");
                return false;
            }
        }

        /// <summary>
        /// Index rows point at the integer row ids of the user database, not at Guids, so the
        /// inactive items are first looked up there to get those row ids.
        /// </summary>
        public async Task CleanUpSheetText(Account account, ProjectStructure projectStructure)
        {
            var searchDb = await _db.GetSearchDatabase(account);
            var userDb = await _db.GetUserDatabase(account);

            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();
            var projectRepo = await userDb.GetRepository<Project>();
            var folderRepo = await userDb.GetRepository<Folder>();
            var documentRepo = await userDb.GetRepository<Document>();

            // to delete scenario
            var deletedProjectIds = projectStructure.Projects.Where(p => !p.IsActive).Select(p => p.Id).ToList();
            // Inactive entries in the received structure are the items to remove.
            var deletedFolderIds = projectStructure.Folders.Where(f => !f.IsActive).Select(f => f.Id).ToList();
            var deletedDocumentIds = projectStructure.Documents.Where(d => !d.IsActive).Select(d => d.Id).ToList();

            var deletedProjects = await projectRepo.ListWithRowIds<ProjectWithRowId, Guid>(deletedProjectIds, ids => p => ids.Contains(p.Id));
            var deletedFolders = await folderRepo.ListWithRowIds<FolderWithRowId, Guid>(deletedFolderIds, ids => p => ids.Contains(p.Id));
            var deletedDocuments = await documentRepo.ListWithRowIds<DocumentWithRowId, Guid>(deletedDocumentIds, ids => p => ids.Contains(p.Id));

            // Each kind of item is deleted through its own column, so removing a project or folder
            // also drops rows of documents that are not listed.
            await sheetTextRepo.DeleteAll(deletedProjects, p => p.RowId, nameof(SheetText.SheetText.ProjectRowId));
            await sheetTextRepo.DeleteAll(deletedFolders, f => f.RowId, nameof(SheetText.SheetText.FolderRowId));
            await sheetTextRepo.DeleteAll(deletedDocuments, d => d.RowId, nameof(SheetText.SheetText.DocumentRowId));
        }

        /// <summary>
        /// Removes the index rows of the given documents, through their row ids in the user
        /// database.
        /// </summary>
        public async Task CleanUpSheetText(Account account, Document[] removedDocuments)
        {
            var searchDb = await _db.GetSearchDatabase(account);
            var userDb = await _db.GetUserDatabase(account);

            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();

            var documentRepo = await userDb.GetRepository<Document>();

            var deletedDocumentIds = removedDocuments.Select(d => d.Id).ToList();

            var deletedDocuments = await documentRepo.ListWithRowIds<DocumentWithRowId, Guid>(deletedDocumentIds, ids => p => ids.Contains(p.Id));

            await sheetTextRepo.DeleteAll(deletedDocuments, d => d.RowId, nameof(SheetText.SheetText.DocumentRowId));
        }

        /// <summary>
        /// Removes every index row stored under the given folders' row ids.
        /// </summary>
        public async Task CleanUpSheetText(Account account, Folder[] removedFolders)
        {
            var searchDb = await _db.GetSearchDatabase(account);
            var userDb = await _db.GetUserDatabase(account);

            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();

            var folderRepo = await userDb.GetRepository<Folder>();

            var deletedFolderIds = removedFolders.Select(f => f.Id).ToList();

            var deletedFolders = await folderRepo.ListWithRowIds<FolderWithRowId, Guid>(deletedFolderIds, ids => p => ids.Contains(p.Id));

            await sheetTextRepo.DeleteAll(deletedFolders, f => f.RowId, nameof(SheetText.SheetText.FolderRowId));
        }

        /// <summary>
        /// Removes every index row stored under the given projects' row ids.
        /// </summary>
        public async Task CleanUpSheetText(Account account, Project[] removedProjects)
        {
            var searchDb = await _db.GetSearchDatabase(account);
            var userDb = await _db.GetUserDatabase(account);

            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();
            var projectRepo = await userDb.GetRepository<Project>();

            var deletedProjectIds = removedProjects.Select(p => p.Id).ToList();
            var deletedProjects = await projectRepo.ListWithRowIds<ProjectWithRowId, Guid>(deletedProjectIds, ids => p => ids.Contains(p.Id));

            await sheetTextRepo.DeleteAll(deletedProjects, p => p.RowId, nameof(SheetText.SheetText.ProjectRowId));
        }

        /// <summary>
        /// With allRevisions false only the rows of non-current revisions are dropped; true drops
        /// the whole project. Either way the affected documents are flagged as unsaved, so a later
        /// sync can index them again.
        /// </summary>
        public async Task CleanUpProjectSheetText(Account account, Guid projectId, bool allRevisions = false)
        {
            var userDb = await _db.GetUserDatabase(account);
            var searchDb = await _db.GetSearchDatabase(account);

            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();
            var projectRepo = await userDb.GetRepository<Project>();
            var documentsRepo = await userDb.GetRepository<Document>();

            var deletedProject = await projectRepo.GetWithRowId<ProjectWithRowId>(projectId);

            // Only documents that are currently flagged as saved are selected, and each gets its
            // flag cleared before being written back below.
            var documentsToUpdate = (await documentsRepo.ListWithRowIds<DocumentWithRowId>(d => d.ProjectId == projectId && d.IsActive && d.TextExtracted && d.IsTextSaved
                && (allRevisions || !d.IsCurrentRevision)))
                .Do(d => d.IsTextSaved = false);

            // Row deletion and the document updates run concurrently, each document's rows being
            // deleted in its own call.
            await Task.WhenAll(
                Task.WhenAll(documentsToUpdate.Select(doc => sheetTextRepo.DeleteAll(doc.RowId, nameof(SheetText.SheetText.DocumentRowId)))),
                documentsRepo.UpdateAll(documentsToUpdate.ToList<Document>()));
        }

        /// <summary>
        /// Lists the index rows for which the predicate holds with the given id, then deletes them
        /// by their Id.
        /// </summary>
        private async Task DeleteExistingTextEntries(Account account, Guid id, Func<SheetText.SheetText, Guid, bool> predicate)
        {
            var searchDb = await _db.GetSearchDatabase(account);
            var sheetTextRepo = await searchDb.GetFTSRepository<SheetText.SheetText>();
            var textsToDelete = await sheetTextRepo.List(text => predicate(text, id));
            await sheetTextRepo.DeleteAll(textsToDelete, x => x.Id);
        }

        /// <summary>
        /// Parses the JSON list of extracted text boxes and maps each one to an index row that
        /// carries the document, project and optional folder row ids.
        /// </summary>
        private IEnumerable<SheetText.SheetText>? DeserializeJsonStringToSheetText(
            ProjectWithRowId project,
            DocumentWithRowId document,
            FolderWithRowId? parentFolder,
            string sheetTextJsonString)
        {
            List<ExtractedTextData> ret = LannoDorMvxJsonConverter.Deserialize<List<ExtractedTextData>>(sheetTextJsonString);

            // Select is deferred, so each enumeration of the result builds new row objects from
            // the parsed list.
            IEnumerable<SheetText.SheetText> sheetTexts = ret.Select(x => new SheetText.SheetText
            {
                DocumentRowId = document.RowId,
                ProjectRowId = project.RowId,
                FolderRowId = parentFolder?.RowId,
                X = x.X,
                Y = x.Y,
                Width = x.Width,
                Height = x.Height,
                Text = x.Text,
                PageIndex = x.PageIndex,
            });

            return sheetTexts;
        }

        /// <summary>
        /// The URL is built from the project's storage info.
        /// </summary>
        private async Task<string> BuildSheetTextJsonUri(Document document)
        {
            var storageInfo = await _projectService.GetStorageInfo(document.ProjectId).ConfigureAwait(false);

            return document.GetDocumentSheetTextUrl(storageInfo);
        }
        
        /// <summary>
        /// Returns null when there is nothing to index: no extracted text, zero words, or empty
        /// JSON.
        /// </summary>
        private async Task<IEnumerable<SheetText.SheetText>?> GetSheetText(
            ProjectWithRowId project,
            DocumentWithRowId document,
            FolderWithRowId? parentFolder,
            string? jsonFilePathInArchive = null)
        {
            // Equivalent to no extracted text or a word count of zero.
            if (!document.TextExtracted ||(document.TextExtracted && document.NumberOfWords == 0))
            {
                return null;
            }

            // A given archive path is read locally; otherwise the JSON is downloaded from the
            // built URL through the generic client.
            Task<string> getJsonTask = jsonFilePathInArchive != null
                ? jsonFilePathInArchive.GetArchivedJsonContent()
                : (await BuildSheetTextJsonUri(document)).GetDownloadedJsonContent((uri, stream) => _genericClient.DownloadToStream(uri, stream));

            string sheetTextJsonString = await getJsonTask.ConfigureAwait(false);

            if (string.IsNullOrEmpty(sheetTextJsonString))
            {
                _logger.Warn($"There are no sheet entries for document {document.Id}");
                return null;
            }

            var sheetTexts = DeserializeJsonStringToSheetText(project, document, parentFolder, sheetTextJsonString);

            // Count enumerates the deferred projection once just for this log line.
            _logger.Debug($"adding {sheetTexts!.Count()} sheet text entries to database");

            return sheetTexts;
        }

        /// <summary>
        /// Wraps non-empty texts in parentheses, and the short text falls back to the already
        /// wrapped full text; e.g. "Syncing" with no short text gives "(Syncing)" twice, and null
        /// with null gives null twice.
        /// </summary>
        private void SetDocumentTextSyncStatus(string? status, string? shortStatus = null)
        {
            status = !string.IsNullOrEmpty(status) ? $"({status})" : status;

            _syncStatus.OnNext(new SyncStatusStrings(
                status,
                !string.IsNullOrEmpty(shortStatus) ? $"({shortStatus})" : status));
        }

        /// <summary>
        /// E.g. documents with 1,000, 2,500 and 500 words sum to 4,000, times 100 bytes gives an
        /// estimate of 400,000 bytes.
        /// </summary>
        private long EstimateFTSDatabaseSize(List<DocumentWithRowId> documentToSync)
        {
            var estimatedSizeInBytes = documentToSync.Sum(d => d.NumberOfWords) * _dbRowSizeInBytes;

            return Convert.ToInt64(estimatedSizeInBytes);
        }

        /// <summary>
        /// Returns null when there is no project, indexing is blocked for it, or there are no
        /// patterns. Otherwise each pattern is searched concurrently and all result lists are
        /// merged into one.
        /// </summary>
        public async Task<List<SheetTextWithKeyword>?> FTS5Match(
            ProjectWithRowId project,
            SearchPatterns searchPatterns,
            CancellationToken token,
            long? documentRowId = default,
            int? pageIndex = default)
        {
            if (project is null || !await CanIndexSheetText(project.Id) || !searchPatterns.Safe().Any())
            {
                return null;
            }

            var searchDb = await _db.GetSearchDatabase(_accountService.Account!);

            var ftsRepo = await searchDb!.GetFTSRepository<SheetText.SheetText>();

            token.ThrowIfCancellationRequested();

            // Every pattern runs its queries at the same time; their lists are joined in pattern
            // order.
            var results = (await Task.WhenAll(
                    searchPatterns.Select(sp => FTS5Match(ftsRepo, sp, project.RowId, token, documentRowId, pageIndex))))
                .SelectMany(resultsList => resultsList.Safe()).ToList();

            return results;
        }

        /// <summary>
        /// An AND pattern runs its keywords one after another, narrowing the documents each time.
        /// An OR pattern runs them all at once. Any other pattern type returns null.
        /// </summary>
        private async Task<List<SheetTextWithKeyword>?> FTS5Match(
            IFTSRepository<SheetText.SheetText> ftsRepo,
            ISearchPattern searchPattern,
            long projectRowId,
            CancellationToken token,
            long? documentRowId = default,
            int? pageIndex = default)
        {
            // Used only by the OR branch; the AND branch passes document ids as a list instead.
            string? singleDocumentClause = documentRowId.HasValue ? BuildDocumentWhereClause([documentRowId.Value]) : null;

            if (searchPattern is AndPattern andPattern)
            {
                var documentsToSearch = documentRowId.HasValue
                    ? new List<long> { documentRowId.Value }
                    : null;

                List<SheetTextWithKeyword> andResults = new();

                token.ThrowIfCancellationRequested();

                // E.g. the first keyword matches documents 1 and 2; the second is searched only in
                // those two and matches 2; the list becomes {2} and the first keyword's rows for
                // document 1 are removed. What is left are rows of every keyword, only in
                // documents that contain all of them.
                foreach (var keyword in andPattern.Keywords)
                {
                    // On the first pass the list is null unless a document was given, so the whole
                    // project is searched.
                    var oneSearchWordMatch = await FTS5Match(ftsRepo, keyword, projectRowId, documentsToSearch, pageIndex);

                    token.ThrowIfCancellationRequested();

                    documentsToSearch = oneSearchWordMatch.Select(s => s.DocumentRowId).Distinct().ToList();
                    andResults.AddRange(oneSearchWordMatch);
                    // A keyword with no matches empties the list, so every row gathered so far is
                    // dropped.
                    andResults.RemoveAll(s => documentsToSearch.Contains(s.DocumentRowId) == false);
                }

                return andResults;
            }
            else if (searchPattern is OrPattern orPattern)
            {
                // A row matching two keywords comes back twice, each copy tagged with its own
                // keyword.
                var orResults = await Task.WhenAll(FTS5Match(ftsRepo, orPattern, projectRowId, singleDocumentClause, pageIndex));

                return orResults
                    .Safe()
                    .Where(result => result.Safe().Any())
                    .SelectMany(result => result)
                    .ToList();
            }
            else
            {
                // Pattern types other than AND and OR yield no results.
                return null;
            }
        }

        /// <summary>
        /// Without ids the whole project is searched; with ids the list is cut into chunks sized by
        /// Constants.Repository.QueryLimit, each chunk runs as its own query, and all results are
        /// joined.
        /// </summary>
        private async Task<List<SheetTextWithKeyword>> FTS5Match(IFTSRepository<SheetText.SheetText> repo, string keyword, long projectRowId, IEnumerable<long>? documentIds = null, int? pageIndex = default)
        {
            if (documentIds is null)
            {
                return await FTS5Match(repo, keyword, projectRowId, documentRowId: null, pageIndex: pageIndex);
            }

            var splitDocuments = documentIds.Split(Constants.Repository.QueryLimit);
            var searchTasks = new List<Task<List<SheetTextWithKeyword>>>();
            foreach (var chunk in splitDocuments)
            {
                var multiDocumentClause = BuildDocumentWhereClause(chunk);
                searchTasks.Add(QuerySheetText(repo, keyword, projectRowId, multiDocumentClause, pageIndex));
            }

            return (await Task.WhenAll(searchTasks)).SelectMany(s => s).ToList();
        }

        /// <summary>
        /// Starts one query per keyword of the pattern and returns their tasks for the caller to
        /// await together.
        /// </summary>
        private IEnumerable<Task<List<SheetTextWithKeyword>>> FTS5Match(
            IFTSRepository<SheetText.SheetText> repo,
            ISearchPattern searchPattern,
            long projectRowId,
            string? singleDocumentClause,
            int? pageIndex
            )
        {
            return searchPattern.Keywords.Safe().Select(kw => QuerySheetText(repo, kw, projectRowId, singleDocumentClause, pageIndex));
        }

        /// <summary>
        /// Builds the one-document clause when a row id is given, else searches the whole project.
        /// </summary>
        private Task<List<SheetTextWithKeyword>> FTS5Match(IFTSRepository<SheetText.SheetText> repo, string keyword, long projectRowId, long? documentRowId = default, int? pageIndex = default)
        {
            var singleDocumentClause = documentRowId.HasValue ? BuildDocumentWhereClause([documentRowId.Value]) : null;

            return QuerySheetText(repo, keyword, projectRowId, singleDocumentClause, pageIndex);
        }

        /// <summary>
        /// The optional document clause is pasted into the text, while keyword, project row id,
        /// optional page and the match string go in as parameters in that order.
        /// </summary>
        private Task<List<SheetTextWithKeyword>> QuerySheetText(IFTSRepository<SheetText.SheetText> repo, string keyword, long projectRowId, string? documentClause, int? pageIndex)
        {
            // Selecting the keyword as a column tags each row with the keyword that found it; the
            // join on rowId links each table row to its FTS index entry.
            string sql = "SELECT ? as Keyword , * FROM SheetText JOIN SheetText_fts_index "
                + "WHERE SheetText.rowId = SheetText_fts_index.rowId AND SheetText.ProjectRowId = ? " + (documentClause ?? string.Empty)
                + (pageIndex.HasValue ? "AND SheetText.PageIndex = ? " : string.Empty)
                + "AND SheetText_fts_index.FTSText MATCH ?";
            // The order of the arguments must match the order of the ? markers in the SQL above,
            // so the page goes in before the match string.
            List<object> args = [keyword, projectRowId];

            if (pageIndex.HasValue)
            {
                args.Add(pageIndex.Value);
            }

            args.Add(ToFTS5QueryString(keyword));

            // Runs the query and maps each row to SheetTextWithKeyword.
            return repo.FromSql<SheetTextWithKeyword>(sql, [.. args]);
        }

        /// <summary>
        /// E.g. row ids 3 and 7 give "AND SheetText.DocumentRowId IN ('3', '7') "; the trailing
        /// space keeps it apart from the next AND.
        /// </summary>
        private string BuildDocumentWhereClause(IEnumerable<long> rowIds)
        {
            var inDocumentClause = string.Join("', '", rowIds);
            return $"AND SheetText.DocumentRowId IN ('{inDocumentClause}') ";
        }

        /// <summary>
        /// Joins the characters with plus signs, doubles embedded quotes and wraps the whole in
        /// quotes, making an FTS5 string; e.g. cat becomes "c+a+t", and a"b becomes "a+""+b".
        /// </summary>
        private string ToFTS5QueryString(string keyword) => $"\"{string.Join("+", keyword.ToCharArray()).Replace("\"", "\"\"")}\"";
    }
}
