/*
 * Runs a versioned list of one-time data migrations against an account's user database, and in
 * some steps its stats database and offline files on disk, then announces completion through an
 * observable. ApplyMigrations reads how many entries were already applied from the
 * "UserMigrationVersion" setting, runs the remaining entries of AccountMigrations one after
 * another, and then stores the full array length. The migrations lower or copy sync row versions,
 * move and reconcile offline files, rebuild SQLite tables to drop columns, and turn single issue
 * assignees into issue tasks. Private nested classes map the same tables with columns the current
 * entities no longer declare, so old data can still be read.
 */
using System.Reactive.Subjects;
using System.Net.Http.Headers;
using MvvmCross;
using Newtonsoft.Json;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Extensions;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;
using SQLite;

namespace LannoDor.Core.Services;

public class MigrationService : IMigrationService
{
    private readonly IDatabaseService _db;
    private readonly IAppSettings _appSettings;
    private readonly ILogger _logger;
    /// <summary>
    /// Seeded with null, so a new subscriber immediately receives null, or the last account that
    /// finished, and then every later account passed to ApplyMigrations.
    /// </summary>
    private readonly ISubject<Account> _migrationCompletedSubject = new BehaviorSubject<Account>(null);
    /// <summary>
    /// These services come from the MvvmCross container on first use rather than through the
    /// constructor, so they are only resolved when a migration actually needs them.
    /// </summary>
    private Lazy<IProjectServiceClient> _projectServiceClient = new Lazy<IProjectServiceClient>(() => Mvx.IoCProvider.Resolve<IProjectServiceClient>());
    private Lazy<IProjectSyncService> _projectSyncService = new Lazy<IProjectSyncService>(() => Mvx.IoCProvider.Resolve<IProjectSyncService>());
    private Lazy<IFolderService> _folderService = new Lazy<IFolderService>(() => Mvx.IoCProvider.Resolve<IFolderService>());
    private Lazy<DocumentDownloadService> _documentDownloadService = new Lazy<DocumentDownloadService>(() => Mvx.IoCProvider.Resolve<DocumentDownloadService>());

    public MigrationService(IDatabaseService db,
                            IAppSettings appsettings,
                            ILoggerFactory loggerFactory)
    {
        _db = db;
        _appSettings = appsettings;
        _logger = loggerFactory.GetLogger<MigrationService>();
    }

    public IObservable<Account> GetAndObserveMigrationCompleted()
    {
        return _migrationCompletedSubject;
    }

    /// <summary>
    /// The busy indicator is only created when there is work, and it is disposed after the new
    /// version is stored. Completion is published even when nothing had to run, so observers are
    /// released for every account whose version check succeeds.
    /// </summary>
    public async Task ApplyMigrations(Account account, Func<IDisposable> busyIndicatorProvider)
    {
        var migrationsToApply = await MigrationsToApply(account);
        if (migrationsToApply.Any())
        {
            _logger.Info("migration service applying migration");
            using (busyIndicatorProvider())
            {
                foreach (var migration in migrationsToApply)
                {
                    // A migration that throws is logged and skipped; the entries after it still
                    // run in order.
                    try
                    {
                        // migrations will run sequentially because we must remain compatible with older versions
                        await migration(account);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Error running migration service, ignoring... " + e.Message);
                    }
                }

                // The stored version becomes the array length even when some entries threw, so
                // failed entries are not retried on the next start. Example: a stored 12 runs
                // entries 13 to 20 and then stores 20.
                await SetMigrationServiceVersion(account, AccountMigrations.Length);
            }

            _logger.Info("Migration sevice completed");
        }

        _migrationCompletedSubject.OnNext(account);
    }

    private async Task<Func<Account, Task>[]> MigrationsToApply(Account account)
    {
        var migrationServiceVersion = await GetMigrationServiceVersion(account);
        // Skip drops the entries already applied; a stored value equal to or above the length
        // gives an empty array and nothing runs.
        return AccountMigrations.Skip(migrationServiceVersion).ToArray();
    }

    private async Task<int> GetMigrationServiceVersion(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var settingsRepo = await userDb.GetRepository<Setting>();
        var setting = await settingsRepo.Find("UserMigrationVersion");
        // A missing setting counts as 0, so a fresh database runs every entry from the first.
        return setting is null ? 0 : Convert.ToInt32(setting.Value);
    }

    private async Task SetMigrationServiceVersion(Account account, int version)
    {
        var userDb = await _db.GetUserDatabase(account);
        var settingsRepo = await userDb.GetRepository<Setting>();
        await settingsRepo.InsertOrUpdate(new Setting { Key = "UserMigrationVersion", Value = version.ToString() });
    }

    /// <summary>
    /// The stored version counts array positions, so an entry's position is its identity: new
    /// migrations must be appended at the end, and existing ones must not be reordered or removed,
    /// including the entry that completes immediately. The trailing numbers label each entry. The
    /// getter builds a new array on each access, with delegates bound to this instance.
    /// </summary>
    private Func<Account, Task>[] AccountMigrations => new Func<Account, Task>[]
    {
        UpdateOfflineFolderForAccount, // 49
        DownloadMissingZipFiles, // 50
        MoveUserSessionToStatsDatabase, // 51
        SyncHyperlinkMigrationData, // 52
        MigrateHasBeenManuallySetOfflineToRootId, // 53
        MigrationDownloadStatus, // 54
        MigrationDownloadStatus, // 55
        MigrateIssueMultipleAssignees, // 56
        _ => Task.CompletedTask, // 57 column removed HasBeenViewed from ProjectSync table
        account => UpdateSyncReferences(account, ProjectSyncType.ImageMetadata, _appSettings.RowVersionPhotoExtension), // 58 PhotoExtension Metadata Update
        account => UpdateSyncReferences(account, ProjectSyncType.PhotoV2, _appSettings.RowVersionPhotoExtension), // 59 PhotoExtension Update
        PropagateProjectRowVersion,// 60 
        ForceFullSyncOnEmptyProject, // 61 Force Full Sync On Empty Projects
        account => UpdateSyncReferences(account, ProjectSyncType.Documents, _appSettings.RowVersionDocumentIsDrawing), // 62 Document Is Drawing Update
        account => UpdateSyncReferences(account, ProjectSyncType.Documents, _appSettings.RowVersionDocumentMoreFileTypes), // 63 Document MoreFileTypes Update
        account => UpdateSyncReferences(account, ProjectSyncType.Documents, _appSettings.RowVersionDocumentHasTakeoff), // 64 Document HasTakeoff Update
        account => UpdateSyncReferences(account, ProjectSyncType.Documents, _appSettings.RowVersionDocumentIsOriginalReuploaded), // 65 Document IsOriginalReuploaded Update
        account => UpdateSyncReferences(account, ProjectSyncType.SmartPathGeometriesMetric, _appSettings.RowVersionSmartPathGeometriesMetric), // 66 SmartPathGeometriesMetric
        account => UpdateSyncReferences(account, ProjectSyncType.Documents, _appSettings.RowVersionDocumentHasWorkflows), // 67 Document Has Workflows Update
        account => UpdateSyncReferences(account, ProjectSyncType.PhotoV2, _appSettings.RowVersionDocumentHasWorkflows), // 68 Document Has Workflows Update
    };

    private IProjectServiceClient ProjectServiceClient => _projectServiceClient.Value;
    private IProjectSyncService ProjectSyncService => _projectSyncService.Value;
    private IFolderService FolderService => _folderService.Value;
    private DocumentDownloadService DocumentDownloadService => _documentDownloadService.Value;

    /// <summary>
    /// Lowers the stored RowVersion of matching sync rows to rowVersion and never raises it, so the
    /// next sync fetches again from that point. Example: a stored 500 with rowVersion 300 becomes
    /// 300; a stored 200 stays 200. When the type list matches, Project-type rows are lowered too.
    /// </summary>
    private async Task UpdateSyncReferences(Account account, ProjectSyncType projectSyncType, ulong rowVersion)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        var projectSyncs = await projectSyncRepo.List(x => x.ProjectSyncType == projectSyncType);

        // This is a hack to not force the re-import approved drawings
        if (projectSyncType is ProjectSyncType.Folders or ProjectSyncType.Documents or ProjectSyncType.FileDeletion or ProjectSyncType.PhotoDeletion)
        {
            projectSyncs.AddRange(await projectSyncRepo.List(x => x.ProjectSyncType == ProjectSyncType.Project));
        }

        if (projectSyncs.None())
        {
            return;
        }

        foreach (var projectSync in projectSyncs)
        {
            // Row versions are stored as big-endian bytes and converted to numbers for the
            // comparison.
            var currentRowVersion = projectSync.RowVersion.FromBigEndian();
            if (currentRowVersion > rowVersion)
            {
                projectSync.RowVersion = rowVersion.ToBigEndian();
            }
        }

        // Every listed row is written back, changed or not.
        await projectSyncRepo.UpdateAll(projectSyncs);
    }

    /// <summary>
    /// Copies the Project-type row's RowVersion onto every other sync row, so all sync types
    /// continue from the project's position.
    /// </summary>
    private async Task PropagateProjectRowVersion(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        var projectSyncs = await projectSyncRepo.List();

        if (projectSyncs.None())
        {
            return;
        }

        // Only the first Project-type row found is used, whatever its ProjectId.
        var projectSync = projectSyncs.FirstOrDefault(p => p.ProjectSyncType == ProjectSyncType.Project);

        if (projectSync?.RowVersion != null)
        {
            var otherSyncs = projectSyncs.Where(p => p.ProjectSyncType != ProjectSyncType.Project);
            foreach (var sync in otherSyncs)
            {
                sync.RowVersion = projectSync.RowVersion;
            }
        }

        // When there is no Project row, or its RowVersion is null, the rows are written back
        // unchanged.
        await projectSyncRepo.UpdateAll(projectSyncs);
    }
    
    /// <summary>
    /// Looks only at Documents sync rows that already have a RowVersion and a ProjectId. A project
    /// with zero local documents gets its sync positions cleared; projects that have documents are
    /// left alone.
    /// </summary>
    private async Task ForceFullSyncOnEmptyProject(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        var documentRepo = await userDb.GetRepository<Document>();
        var projectSyncs = await projectSyncRepo.List(s => s.ProjectSyncType == ProjectSyncType.Documents && s.RowVersion != null);

        foreach (var projectSync in projectSyncs.Where(s => s.ProjectId is not null).ToArray())
        {
            // The count comes from loading the project's whole document list.
            var docCount = (await documentRepo.List(d => d.ProjectId == projectSync.ProjectId!.Value)).ToArray().Length;

            if (docCount > 0)
            {
                continue;
            }
            
            await ForceFullSync(projectSyncRepo, projectSync.ProjectId!.Value);
        }
    }

    /// <summary>
    /// Sets RowVersion to null on the project's Folders, Documents, FileDeletion, PhotoDeletion and
    /// Project rows, the same group UpdateSyncReferences pairs with Project rows. Rows of other
    /// types and other projects are untouched.
    /// </summary>
    private async Task ForceFullSync(IRepository<ProjectSync> repository, Guid projectId)
    {
        var projectSyncs = await repository.List(s => s.ProjectId == projectId && (
            s.ProjectSyncType == ProjectSyncType.Folders ||
            s.ProjectSyncType == ProjectSyncType.Documents ||
            s.ProjectSyncType == ProjectSyncType.FileDeletion ||
            s.ProjectSyncType == ProjectSyncType.PhotoDeletion ||
            s.ProjectSyncType == ProjectSyncType.Project));

        foreach (var projectSync in projectSyncs)
        {
            projectSync.RowVersion = null;
        }

        await repository.UpdateAll(projectSyncs);
    }

    /// <summary>
    /// Copies each downloaded document from the older layout into the account folder. Example:
    /// offline/user-{accountId}/content-{projectId}/{itemId} is copied into offline/{accountId}.
    /// Returns early when no documents are recorded as downloaded, leaving any old folder in place.
    /// </summary>
    private async Task UpdateOfflineFolderForAccount(Account account)
    {
        var userRepo = await _db.GetUserDatabase(account);
        var downloadedItemRepo = await userRepo.GetRepository<DownloadedItem>();
        var downloadedItems = await downloadedItemRepo.List(downloadedItem => downloadedItem.Type == ItemType.Document);

        if (downloadedItems.None())
        {
            return;
        }

        var offlineFolder = DocumentDownloadService.OfflineFolderPath;
        var currentOfflineFolder = Path.Combine(offlineFolder, account.Id.ToString());

        // static folder path would be: user-{accountId}
        var oldUserOfflineFolderPath = Path.Combine(offlineFolder, $"user-{account.Id}");

        foreach (var downloadedItem in downloadedItems)
        {
            // static folder path would be: content-{projectId}
            var oldOfflineProjectFolder = Path.Combine(oldUserOfflineFolderPath, $"content-{downloadedItem.ProjectId}");

            // only migrate downloaded documents
            var oldDocumentFolder = Path.Combine(oldOfflineProjectFolder, downloadedItem.Id.ToString());
            FileHelper.CopyFiles(oldDocumentFolder, currentOfflineFolder);
        }

        // The old user folder is deleted on a background task that is not awaited, so an error
        // there does not reach ApplyMigrations. The deletion starts only after every copy call has
        // returned.
        Task.Run(() => Directory.Delete(oldUserOfflineFolderPath, true)).FireAndForget();
    }

    /// <summary>
    /// Reconciles download flags with the zip files in the account's offline folder. Items marked
    /// downloaded with no matching zip are reset and downloaded again, and everything in the folder
    /// except zip files is removed.
    /// </summary>
    private async Task DownloadMissingZipFiles(Account account)
    {
        var userRepo = await _db.GetUserDatabase(account);
        var downloadedItemRepo = await userRepo.GetRepository<DownloadedDownloadStatusMigration>();
        var offlineItems = await downloadedItemRepo.List(downloadedItem => downloadedItem.Type == ItemType.Document);

        if (offlineItems.None())
        {
            return;
        }

        var offlineFolder = Path.Combine(DocumentDownloadService.OfflineFolderPath, account.Id.ToString());
        // If the account folder does not exist, Directory.GetFiles throws, and ApplyMigrations
        // logs it and moves on.
        var filePaths = Directory.GetFiles(offlineFolder).Where(n => n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
        var downloadedItemIds = new List<Guid>();

        foreach (var filePath in filePaths)
        {
            var filename = Path.GetFileName(filePath);

            // filename always be: {downloadedItem.Id}_{document.VersionId}.zip
            // get the guid where we know the part before the first underscore always be a guid
            var guidString = filename.Split('_')[0];
            // Example: "{id}_{versionId}.zip" splits to "{id}", which parses. A name whose first
            // segment is not a GUID is ignored, so its item counts as having no zip.
            if (Guid.TryParse(guidString, out var downloadedItemId))
            {
                downloadedItemIds.Add(downloadedItemId);
            }
        }

        // Only items already marked downloaded can be reset; items still pending keep their
        // progress and retry count.
        var offlineItemsToUpdate = offlineItems.Where(item => item.IsDownloaded && !downloadedItemIds.Contains(item.Id)).ToList();
        offlineItemsToUpdate.ForEach(item =>
        {
            item.IsDownloaded = false;
            item.Progress = 0;
            item.RetryNum = 0;
        });
        // The reset flags are saved before any file is deleted.
        await downloadedItemRepo.UpdateAll(offlineItemsToUpdate);

        // delete all folders and every file that is not a zip file
        // these files will be merged into zip file and extracted if needed
        var filesToDelete = Directory.GetFiles(offlineFolder).Where(n => !n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).ToList();
        var folders = Directory.GetDirectories(offlineFolder).ToList();
        folders.ForEach(f => Directory.Delete(f, true));
        filesToDelete.ForEach(f => File.Delete(f));

        // Restarts only the reset items, in the background without awaiting. The cast works
        // because the migration class derives from DownloadedItem.
        DocumentDownloadService.RestartDownload(offlineItemsToUpdate.Cast<DownloadedItem>().ToList(), account).FireAndForget();
    }

    /// <summary>
    /// Sessions must be read before the drop. The source table is dropped and not recreated even
    /// when it held no sessions, and the copy into the stats database only happens when there were
    /// sessions.
    /// </summary>
    private async Task MoveUserSessionToStatsDatabase(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var sessionSourceRepo = await userDb.GetRepository<UserSession>();
        var sessions = await sessionSourceRepo.List();
        await sessionSourceRepo.Drop(recreate: false);

        if (sessions.None())
        {
            return;
        }

        var statsDb = await _db.GetStatsDatabase(account);
        var sessionTargetRepo = await statsDb.GetRepository<UserSession>();
        await sessionTargetRepo.InsertAll(sessions);
    }

    /// <summary>
    /// Makes one server call per Project-type sync row that has a ProjectId, and copies three
    /// hyperlink fields from the response onto the matching local documents.
    /// </summary>
    private async Task SyncHyperlinkMigrationData(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        var documentRepo = await userDb.GetRepository<Document>();
        var projectSyncs = await projectSyncRepo.List(s => s.ProjectSyncType == ProjectSyncType.Project);

        if (projectSyncs.None())
        {
            return;
        }

        foreach (var projectSync in projectSyncs)
        {
            if (!projectSync.ProjectId.HasValue)
            {
                continue;
            }

            var projectId = projectSync.ProjectId.Value;
            var response = await ProjectServiceClient.GetHyperlinkMigrationData(projectId);

            if (response.Payload.HyperlinkMigrations.None())
            {
                continue;
            }

            var documents = await documentRepo.List(d => d.ProjectId == projectId);
            foreach (var hyperlinkMigrationData in response.Payload.HyperlinkMigrations)
            {
                // Ids in the response that have no local document are ignored.
                var document = documents.FirstOrDefault(d => hyperlinkMigrationData.DocumentId == d.Id);
                if (document != null)
                {
                    document.HyperlinksExtractedOn = hyperlinkMigrationData.HyperlinksExtractedOn;
                    document.HyperlinksParsed = hyperlinkMigrationData.HyperlinksParsed;
                    document.HyperlinksSize = hyperlinkMigrationData.HyperlinksSize;
                }
            }

            // The project's whole document list is written back, including documents that had no
            // match.
            await documentRepo.UpdateAll(documents);
        }
    }

    /// <summary>
    /// The ColumnExists guard makes a second run return early once the column has been removed. The
    /// rebuild afterwards keeps only the listed columns, so its column list has to match the
    /// current DownloadedItem columns.
    /// </summary>
    private async Task MigrateHasBeenManuallySetOfflineToRootId(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var offlineItemsRepo = await userDb.GetRepository<DownloadedItemHasBeenManuallySetOfflineMigration>();

        // Already migrated
        if (await offlineItemsRepo.ColumnExists("HasBeenManuallySetOffline") == false)
        {
            return;
        }

        await MigrateHasBeenManuallySetOfflineDocuments(offlineItemsRepo);

        // Runs after the document pass, so a document that was flagged itself and also sits under
        // a flagged folder ends up with that folder's id as RootId.
        await MigrateHasBeenManuallySetOfflineFolders(offlineItemsRepo);

        /*
            Recreate the DownloadedItem table removing HasBeenManuallySetOffline column, with the new data.
            This step is needed due to SQLite's lack of support for the "DROP COLUMN"
        */
        await userDb.ExecuteAsync(
            "CREATE TABLE DownloadedItem_bak AS SELECT Id, ProjectId, Type, IsDownloaded, Progress, HasNewVersionAvailable, ParentFolderId, FavoriteIds, RetryNum, IsChildItemHasError, RootId FROM DownloadedItem",
            "DROP TABLE DownloadedItem",
            "ALTER TABLE DownloadedItem_bak RENAME TO DownloadedItem");
    }

    /// <summary>
    /// Each flagged document becomes its own root. The flag is left set here because the column is
    /// dropped afterwards.
    /// </summary>
    private async Task MigrateHasBeenManuallySetOfflineDocuments(IRepository<DownloadedItemHasBeenManuallySetOfflineMigration> offlineItemsRepo)
    {
        // Migrate Documents
        var offlineDocuments = await offlineItemsRepo.List(d => d.Type == ItemType.Document && d.HasBeenManuallySetOffline);
        if (offlineDocuments.Any())
        {
            offlineDocuments.ForEach(d => d.RootId = d.Id);
            await offlineItemsRepo.UpdateAll(offlineDocuments);
        }
    }

    /// <summary>
    /// Handles one flagged folder per pass: that folder, the folders GetChildrenFolders returns for
    /// it, and the documents directly inside any of them all get the folder's id as RootId and have
    /// their flag cleared.
    /// </summary>
    private async Task MigrateHasBeenManuallySetOfflineFolders(IRepository<DownloadedItemHasBeenManuallySetOfflineMigration> offlineItemsRepo)
    {
        // Migrate Folders
        var offlineFolder = await offlineItemsRepo.Get(d => d.Type == ItemType.Folder && d.HasBeenManuallySetOffline);
        // Documents are loaded once before the loop and reused; a document reached from two
        // flagged folders keeps the id of the folder processed last.
        var offlinedDocuments = await offlineItemsRepo.List(item => item.Type == ItemType.Document &&
                                                                    item.ParentFolderId != null);

        // The loop ends because each pass clears the flag on the folder itself, since its own id
        // is in folderIds, and the next Get finds the next flagged folder or null.
        while (offlineFolder is not null)
        {
            var childrenFolders = await FolderService.GetChildrenFolders(offlineFolder.ProjectId, offlineFolder.Id);
            var folderIds = childrenFolders.Select(f => f.Id).ToList();

            // add parent folder id
            folderIds.Add(offlineFolder.Id);

            var offlineItems = await offlineItemsRepo.List(item => item.Type == ItemType.Folder &&
                                                                   folderIds.Contains(item.Id));

            // add offlined documents
            offlineItems.AddRange(offlinedDocuments
                                   .Where(d => folderIds.Contains(d.ParentFolderId!.Value))
                                   .ToList());

            // Flagged child folders are cleared in the same pass, so they join this root instead
            // of becoming roots of their own.
            offlineItems.ForEach(item =>
            {
                item.RootId = offlineFolder.Id;
                item.HasBeenManuallySetOffline = false;
            });

            await offlineItemsRepo.UpdateAll(offlineItems);

            offlineFolder = await offlineItemsRepo.Get(d => d.Type == ItemType.Folder && d.HasBeenManuallySetOffline);
        }
    }

    /// <summary>
    /// Listed twice in AccountMigrations. After a successful first run the rebuilt table has no
    /// IsDownloaded column, so the second call returns at the guard; if the first run failed before
    /// the rebuild, the second call tries again.
    /// </summary>
    private async Task MigrationDownloadStatus(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var offlineRepoWithoutDownloadStatus = await userDb.GetRepository<DownloadedDownloadStatusMigration>();

        // Already migrated
        if (await offlineRepoWithoutDownloadStatus.ColumnExists("IsDownloaded") == false)
        {
            return;
        }

        // if we reach here, this is the last version user has used, and the db will be recreated and downloads should be refreshed
        if (await offlineRepoWithoutDownloadStatus.ColumnExists("Status") == false)
        {
            // The Status column is added first so the UpdateAll below can store the computed
            // statuses, which the rebuild then copies.
            await userDb.ExecuteAsync("ALTER TABLE DownloadedItem ADD COLUMN Status integer NOT NULL default 0");
        }

        var offlineItems = await offlineRepoWithoutDownloadStatus.List();
        await MigrateOfflineItemsDownloadStatus(offlineItems);

        // Statuses are saved before the rebuild, because the rebuild copies rows from the current
        // table.
        await offlineRepoWithoutDownloadStatus.UpdateAll(offlineItems);

        /*
            Recreate the DownloadedItem table removing IsDownloaded and IsChildItemHasError columns, with the new data.
            This step is needed due to SQLite's lack of support for the "DROP COLUMN"
        */

        await userDb.ExecuteAsync("CREATE TABLE DownloadedItem_bak AS SELECT Id, ProjectId, Type, Status, Progress, ParentFolderId, FavoriteIds, RetryNum, RootId FROM DownloadedItem",
                                  "DROP TABLE DownloadedItem",
                                  "ALTER TABLE DownloadedItem_bak RENAME TO DownloadedItem");
    }

    private async Task MigrateOfflineItemsDownloadStatus(List<DownloadedDownloadStatusMigration> offlineItems)
    {
        foreach (var offlineItem in offlineItems)
        {
            // Statuses are computed one item at a time, with DownloadStatus.Error given to
            // SafeOrDefault as the fallback.
            offlineItem.Status = await GetDownloadStatus(offlineItem).SafeOrDefault(DownloadStatus.Error);
        }

        // after using Status update logic, there's a possibility of folders being marked as ready
        // and parent items are not, so we need to check non ready items and mark it's parent as not ready if folder is ready
        var itemsNotReady = offlineItems.Where(item => item.Status == DownloadStatus.NotReady).ToArray();
        // Only folder items can be parents, so the upward walk searches only these.
        var folderItems = offlineItems.Where(item => item.Type == ItemType.Folder).ToArray();
        foreach (var itemNotReady in itemsNotReady)
        {
            UpdateParentItemNotReady(itemNotReady, folderItems);
        }
    }

    private async Task MigrateNewSync()
    {
        await ProjectSyncService.ForceCompleteSync();
    }

    /// <summary>
    /// Checks in order of precedence: the child error flag, then the downloaded flag. A document
    /// the download service reports as not processed becomes NotReady; anything else becomes
    /// Stopped. Example: a folder that is neither downloaded nor errored is Stopped.
    /// </summary>
    private async Task<DownloadStatus> GetDownloadStatus(DownloadedDownloadStatusMigration item)
    {
        if (item.IsChildItemHasError)
        {
            return DownloadStatus.Error;
        }

        if (item.IsDownloaded)
        {
            return DownloadStatus.Ready;
        }

        var isDocumentNotProcessed = item.Type == ItemType.Document && await DocumentDownloadService.IsDocumentProcessed(item.Id) == false;

        return isDocumentNotProcessed ? DownloadStatus.NotReady : DownloadStatus.Stopped;
    }

    /// <summary>
    /// Walks up the parent chain, turning each Ready folder into NotReady. Example: a NotReady
    /// document in folder B inside folder A, both Ready, makes B and then A NotReady. The walk
    /// stops at a missing parent or one that is not Ready, and each step changes a Ready folder, so
    /// it always ends.
    /// </summary>
    private void UpdateParentItemNotReady(DownloadedDownloadStatusMigration item, DownloadedDownloadStatusMigration[] folderItems)
    {
        if (item.ParentFolderId == null)
        {
            return;
        }

        var parentOfflineItem = folderItems.FirstOrDefault(folder => folder.Id == (Guid)item.ParentFolderId);
        if (parentOfflineItem == null || parentOfflineItem.Status != DownloadStatus.Ready)
        {
            return;
        }

        parentOfflineItem.Status = DownloadStatus.NotReady;

        UpdateParentItemNotReady(parentOfflineItem, folderItems);
    }

    /// <summary>
    /// Does nothing once the Issue table has no AssigneeId column. Queued actions are converted
    /// before the table, so a queued issue and its stored row can share one task id. The table is
    /// then rebuilt with an explicit schema without AssigneeId, and ProjectSync rows whose type
    /// value is 6 are deleted.
    /// </summary>
    private async Task MigrateIssueMultipleAssignees(Account account)
    {
        var db = await _db.GetUserDatabase(account);

        if(!await db.ColumnExists<Issue>("AssigneeId"))
        {
            return;
        }

        await MigrateIssueMultipleAssigneesQueue(db);

        await MigrateIssueMultipleAssigneesTable(db);

        await db.ExecuteAsync(
            "CREATE TABLE Issue_bak (Id varchar(36) primary key not null, ProjectId varchar(36), DocumentId varchar(36), CreatedBy varchar(36), TypeId varchar(36), CategoryId varchar(36), PriorityId varchar(36), Description varchar, Status integer, DueDate bigint, CostImpact float, ScheduleImpact bigint, LastModified bigint, IsActive integer, Number integer, Flag integer, TasksString varchar, CommentsString varchar, PhotoString varchar, HistoryString varchar)",
            "INSERT INTO Issue_bak SELECT Id, ProjectId, DocumentId, CreatedBy, TypeId, CategoryId, PriorityId, Description, Status, DueDate, CostImpact, ScheduleImpact, LastModified, IsActive, Number, Flag, TasksString, CommentsString, PhotoString, HistoryString FROM Issue",
            "DROP TABLE Issue",
            "ALTER TABLE Issue_bak RENAME TO Issue",
            "DELETE FROM ProjectSync WHERE ProjectSyncType = 6"
        );
    }

    /// <summary>
    /// Rewrites the serialized pending-action queue kept in the settings table so that queued
    /// issues use tasks instead of AssigneeId.
    /// </summary>
    private async Task MigrateIssueMultipleAssigneesQueue(IDatabaseConnection db)
    {
        var repo = await db.GetRepository<Setting>();
        var repoWithAssignee = await db.GetRepository<IssueWithAssignee>();
        var queue = (await repo.Find("Key_Issue_Tracking_Processing_Queue"))?.Value.Deserialize<IssueSyncQueue.IssueAction[]>().ToArray();
        if (queue.None())
        {
            return;
        }
                
        // Only Issue and IssueStatusActionWithComment states are rewritten; other actions are kept
        // as they are.
        foreach (var action in queue)
        {
            switch(action.StateType)
            {
                case StateType.Issue:
                    await HandleIssueAction(repoWithAssignee, action);
                    break;
                case StateType.IssueStatusActionWithComment:
                    await HandleIssueStatusActionWithComment(repoWithAssignee, action);
                    break;
                default:
                    break;
            }
        }

        // The whole queue, changed or not, is written back under the same key.
        await repo.InsertOrUpdate(new Setting{ Key = "Key_Issue_Tracking_Processing_Queue", Value = queue.Serialize() });
    }
    
    /// <summary>
    /// Update actions are left untouched. For other operations the state is deserialized, converted
    /// and serialized back into the action.
    /// </summary>
    private async Task HandleIssueAction(IRepository<IssueWithAssignee> repo, IssueSyncQueue.IssueAction action)
    {
        if(action.Operation == IssueSyncQueue.ActionType.Update)
        {
            return;
        }

        var issue = action.State.Deserialize<IssueWithAssignee>();
        await HandleIssue(repo, issue);

        action.State = issue.Serialize();
    }

    /// <summary>
    /// Deserializing into the wrapper keeps Action and Comment through the round trip. An action
    /// without an issue keeps its state unchanged.
    /// </summary>
    private async Task HandleIssueStatusActionWithComment(IRepository<IssueWithAssignee> repo, IssueSyncQueue.IssueAction action)
    {
        var issueAndMessage = action.State.Deserialize<IssueStatusActionWithCommentAndAssignee>();
        if(issueAndMessage.Issue is null)
        {
            return;
        }

        await HandleIssue(repo, issueAndMessage.Issue);
        action.State = issueAndMessage.Serialize();
    }

    /// <summary>
    /// Issues without an assignee are left alone. The task id is new unless a stored row exists and
    /// the queued issue already has tasks, in which case its first task id is reused. Example:
    /// stored row present, queued Tasks [T1]: both the queued issue and the stored row get one task
    /// T1.
    /// </summary>
    private async Task HandleIssue(IRepository<IssueWithAssignee> repo, IssueWithAssignee? issue)
    {
        if(issue?.AssigneeId is null)
        {
            return;
        }

        var count = await repo.Find(issue.Id);
        // count holds the stored row found by id, not a number.
        Guid taskId = count is null || issue.Tasks.None() ? Guid.NewGuid() : issue.Tasks[0].Id;

        MigrateIssueAssigneToIssueTask(issue, taskId);
        if(count is not null)
        {
            MigrateIssueAssigneToIssueTask(count, taskId);
            await repo.Update(count);
        }
    }

    private async Task MigrateIssueMultipleAssigneesTable(IDatabaseConnection db)
    {
        var repo = await db.GetRepository<IssueWithAssignee>();
        // Rows the queue pass already converted have a null AssigneeId, so this filter skips them
        // and their shared task id stays as set.
        var issues = await repo.List(i => i.AssigneeId != null);
        foreach(var issue in issues)
        {
            MigrateIssueAssigneToIssueTask(issue, Guid.NewGuid());
        }

        await repo.UpdateAll(issues);
    }

    /// <summary>
    /// Replaces any existing Tasks with exactly one task that carries the assignee and the issue
    /// status. Clearing AssigneeId marks the issue as converted.
    /// </summary>
    private void MigrateIssueAssigneToIssueTask(IssueWithAssignee issue, Guid taskId)
    {
        issue.Tasks = new[]
        {
            new IssueTask
            {
                Id = taskId,
                AssigneeId = issue.AssigneeId,
                Status = issue.Status
            }
        };
        issue.AssigneeId = null;
    }

    /// <summary>
    /// Maps the DownloadedItem table with the old HasBeenManuallySetOffline column. Through its
    /// base class it also maps IsDownloaded and IsChildItemHasError.
    /// </summary>
    [Table(nameof(DownloadedItem))]
    private class DownloadedItemHasBeenManuallySetOfflineMigration : DownloadedDownloadStatusMigration
    {
        // this needs to be added as old versions still references it
        public bool HasBeenManuallySetOffline { get; set; }
    }

    /// <summary>
    /// Maps the DownloadedItem table with the columns that DownloadedItem itself no longer
    /// declares, so rows written by older versions can still be read.
    /// </summary>
    [Table(nameof(DownloadedItem))]
    private class DownloadedDownloadStatusMigration : DownloadedItem
    {
        // following members need to be added as old versions still references it. storing on DownloadedItem.cs with [Ignore] doesn't work
        public bool IsDownloaded { get; set; }
        public bool IsChildItemHasError { get; set; }
    }

    /// <summary>
    /// Maps the Issue table with the old single AssigneeId column for reading and clearing it
    /// during the assignee migration.
    /// </summary>
    [Table(name: "Issue")]
    private class IssueWithAssignee : Issue
    {
        public Guid? AssigneeId { get; set; }
    }
    /// <summary>
    /// Matches the serialized state of a queued status action with a comment, with the issue typed
    /// so its AssigneeId is read; serializing it again keeps all three parts.
    /// </summary>
    private class IssueStatusActionWithCommentAndAssignee
    {
        public IssueStatusAction? Action { get; set; }
        public IssueWithAssignee? Issue { get; set; }
        public string? Comment { get; set; }
    }
}
