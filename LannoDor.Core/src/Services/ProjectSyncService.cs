/*
 * Keeps a user's local databases in step with the project service. A project list sync first asks
 * a context under `_projectListLock` whether it may run, based on an in-progress flag and a
 * throttle. It then runs its handler under `_syncLock`, reads the changed structure plus every
 * page of projects, and writes them locally. A forced complete sync runs under the same lock. It
 * cancels sheet-text sync, clears cached structures and contexts, drops sync bookkeeping and
 * structure tables, deletes non-dirty items and vacuums, then runs a fresh project list sync.
 * Document updates merge version info, mark current revisions, recount folders and announce
 * version changes.
 */
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Azure;
using Diacritics.Extensions;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using Sentry;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Entities;
using LannoDor.Core.Enums;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Core.Services;

public partial class ProjectSyncService : IProjectSyncService
{
    private readonly IProjectServiceClient _client;

    private readonly IAccountService _accountService;
    private readonly IDocumentService _documentService;

    private readonly IDatabaseService _db;

    private readonly IDocumentDownloadService _documentDownloadService;
    private readonly IFavoriteService _favoriteService;
    private readonly IFavoriteQueryService _favoriteQueryService;
    private readonly ISmartlinkService _smartlinkService;
    private readonly IHyperlinkService _hyperlinkService;
    private readonly IIssueTrackingService _issueTrackingService;
    private readonly IMvxMessenger _messenger;
    private readonly ISheetTextService _textService;
    private readonly IDailyReportService _dailyReportService;
    private readonly IWorkflowService _workflowService;
    private readonly ISmartPathService _smartPathService;
    private readonly ICustomFormService _customFormService;
    private readonly IConnectivityService _connectivityService;
    private readonly IOrganizationServiceClient _organizationServiceClient;
    private readonly IPlanClient _planClient;
    private readonly IFeatureService _featureService;

    private readonly ILogger _logger;

    private Task<bool>? _currentProjectSyncTask;
    private CancellationTokenSource? _folderCountToken;

    public bool IsMaintenanceMode { get; set; } = false;

    /// <summary>
    /// Cached project structures keyed by Guid; ForceCompleteSyncInternal clears them so no cached
    /// structure survives a full reset.
    /// </summary>
    private Dictionary<Guid, ProjectStructure> _lastProjectStructures = new();
    /// <summary>
    /// Serializes every handler run through SyncInternalWithLock, so a project list sync and a
    /// forced complete sync never run their handlers at the same time.
    /// </summary>
    private readonly AsyncLock _syncLock = new();
    /// <summary>
    /// Held only while reading or changing the flags of `_projectListContext` or replacing it,
    /// never for the length of the sync itself.
    /// </summary>
    private readonly AsyncLock _projectListLock = new();
    /// <summary>
    /// Holds IsInProgress and LastSync for project list syncs; ResetSyncContexts swaps in a new
    /// instance, so earlier throttle state no longer applies.
    /// </summary>
    private SyncContext _projectListContext = new();

    /// <summary>
    /// Resolved from the IoC container on first use rather than at construction.
    /// </summary>
    private readonly Lazy<ILoadingOverlay> _loadingOverlay = new(() => Mvx.IoCProvider.GetSingleton<ILoadingOverlay>());

    internal const string PlanItemEntityName = "PlanItemSyncDTO";
    internal const string PlanItemResourceEntityName = "PlanItemResourceSyncDTO";
    internal const string PlanResourceEntityName = "PlanResourceSyncDTO";

    public ProjectSyncService(IProjectServiceClient client, IAccountService accountService, IDocumentService documentService, IDatabaseService databaseService, IDocumentDownloadService documentDownloadService, IFavoriteService favoriteService, IFavoriteQueryService favoriteQueryService, ISmartlinkService smartlinkService, IIssueTrackingService issueTrackingService, ISheetTextService textService, IMvxMessenger messenger, IHyperlinkService hyperlinkService, IDailyReportService dailyReportService, IWorkflowService workflowService, ISmartPathService smartPathService, ICustomFormService customFormService, IConnectivityService connectivityService, IOrganizationServiceClient organizationServiceClient, IPlanClient planClient, IFeatureService featureService, ILoggerFactory loggerFactory)
    {
        _documentDownloadService = documentDownloadService;
        _accountService = accountService;
        _documentService = documentService;
        _db = databaseService;
        _client = client;
        _favoriteService = favoriteService;
        _favoriteQueryService = favoriteQueryService;
        _issueTrackingService = issueTrackingService;
        _messenger = messenger;
        _textService = textService;
        _connectivityService = connectivityService;
        _organizationServiceClient = organizationServiceClient;
        _planClient = planClient;
        _featureService = featureService;
        _smartlinkService = smartlinkService;
        _hyperlinkService = hyperlinkService;
        _dailyReportService = dailyReportService;
        _workflowService = workflowService;
        _smartPathService = smartPathService;
        _customFormService = customFormService;

        _logger = loggerFactory.GetLogger<ProjectSyncService>();
    }

    /// <summary>
    /// Returns true only when the sync actually ran and reported updates; `ignoreThrottle` removes
    /// the time limit but a sync already in progress still makes this return false.
    /// </summary>
    public async Task<bool> SyncProjectList(bool ignoreThrottle = false)
    {
        return await SyncPaginatedProjectList(ignoreThrottle);
    }

    /// <summary>
    /// Reads the whole project list page by page (pages count from 1) and the organizations that
    /// changed since the last project list sync, then replaces the local list with it.
    /// </summary>
    private Task<bool> SyncPaginatedProjectList(bool ignoreThrottle = false)
    {
        // A zero throttle makes `LastSync.Add(throttle)` equal LastSync, so the time check in
        // SyncWithContextConstraints passes for any LastSync that is not in the future.
        return SyncWithContextConstraints(_projectListLock,
            ignoreThrottle ? TimeSpan.Zero : Constants.Sync.ProjectListSyncThrottle,
            () => _projectListContext,
            async account =>
            {
                var userDb = await _db.GetUserDatabase(account);
                var searchDb = await _db.GetSearchDatabase(account);
                // Carries the ModifiedSince watermark that limits the structure request to changes
                // since the previous list sync.
                var projectListSync = await GetProjectListSync(account);

                var structureResult = await _client.GetProjectStructure(projectListSync.ModifiedSince, projectsOnly: true);
                if (!structureResult.IsSuccessful)
                {
                    structureResult.LogException();
                    // Failing here returns before any page is read, so nothing local is written
                    // and the watermark is unchanged.
                    return SyncResult.Error;
                }

                var projects = new List<Project>();
                PaginatedResponse<Project> page = null;
                // `page == null` forces the first request; the loop then asks for pages 1, 2, 3…
                // until one reports IsCompleted. For example, if page 3 is completed, exactly
                // three requests are made. A failure on any page aborts the whole sync and the
                // pages already read are discarded.
                for (var pageNumber = 1; page == null || !page.IsCompleted; pageNumber++)
                {
                    var pageResult = await _client.GetOrganizationsProjects(pageNumber);
                    if (!pageResult.IsSuccessful)
                    {
                        pageResult.LogException();
                        return SyncResult.Error;
                    }

                    page = pageResult.Payload;
                    projects.AddRange(page.Data.Safe());
                }

                var structure = structureResult.Payload;
                // The structure was requested with projectsOnly, and its project list is replaced
                // by the complete paged list before it is written.
                structure.Projects = projects.ToArray();

                await UpdateProjectStructure(account, userDb, searchDb, structure);
                // The watermark is saved only after UpdateProjectStructure finishes, so an
                // exception there leaves the old ModifiedSince and the next sync asks for the same
                // changes again.
                await SetProjectListSyncModifiedSince(structure, userDb, projectListSync);

                // The whole list is written each time, so any project or organization counts as an
                // update.
                return projects.Any() || structure.Organizations.Safe().Any() ? SyncResult.WithUpdates : SyncResult.NoUpdates;
            });
    }

    /// <summary>
    /// Passes straight through to the client; `rowVersion` is forwarded as given, including null.
    /// </summary>
    public async Task<ServerResult<SyncMetadata>> GetProjectSyncMetadata(Guid projectId, byte[]? rowVersion = null)
    {
        return await _client.GetProjectSyncMetadata(projectId, rowVersion);
    }

    /// <summary>
    /// Runs a sync at most once at a time per context and not more often than `throttle`. If the
    /// throttle were five minutes and LastSync 10:00, a call at 10:03 returns false without
    /// syncing, and one at 10:05 proceeds. The context is captured in a local, so if
    /// ResetSyncContexts replaces it mid-sync, the finally block updates the old object and the new
    /// one stays untouched.
    /// </summary>
    private async Task<bool> SyncWithContextConstraints(
        AsyncLock contextLock,
        TimeSpan throttle,
        Func<SyncContext> contextProvider,
        Func<Account, Task<SyncResult>> syncHandler)
    {
        SyncContext context;
        using (await contextLock.LockAsync())
        {
            context = contextProvider();
            if (context.IsInProgress || DateTime.Now < context.LastSync.Add(throttle))
            {
                return false;
            }

            // Set while still holding the lock, so a second caller that arrives before the sync
            // starts already sees the context as busy.
            context.IsInProgress = true;
        }

        // If SyncInternalWithLock throws, the finally block checks this NotExecuted value.
        var syncResult = SyncResult.NotExecuted;
        try
        {
            syncResult = await SyncInternalWithLock(syncHandler);
            // NoUpdates, NoConnection and Error all give false; only WithUpdates gives true.
            return syncResult == SyncResult.WithUpdates;
        }
        finally
        {
            // Clearing the flag in finally keeps an exception from leaving the context marked in
            // progress, which would make every later call return false.
            using (await contextLock.LockAsync())
            {
                context.IsInProgress = false;
                if (syncResult.IsSuccessful())
                {
                    // LastSync advances only for a successful result, so the throttle delays the
                    // next sync only after one that succeeded.
                    context.LastSync = DateTime.Now;
                }
            }
        }
    }

    /// <summary>
    /// Returns false without a list sync when the reset fails; otherwise returns whether the
    /// following list sync found updates.
    /// </summary>
    public async Task<bool> ForceCompleteSync()
    {
        var syncResult = await SyncInternalWithLock(async account => await ForceCompleteSyncInternal(account));

        if (syncResult.IsSuccessful())
        {
            // Called only after the first SyncInternalWithLock has returned and released
            // `_syncLock`, which this list sync takes again. The context it checks was just
            // replaced by ResetSyncContexts.
            return await SyncPaginatedProjectList();
        }

        return false;
    }

    /// <summary>
    /// Connectivity and login are checked before waiting on `_syncLock`, so an offline call returns
    /// NoConnection at once instead of queueing behind a running sync. The account is read once and
    /// the same instance is handed to the handler.
    /// </summary>
    private async Task<SyncResult> SyncInternalWithLock(Func<Account, Task<SyncResult>> syncHandler)
    {
        if (!_connectivityService.IsConnected)
        {
            return SyncResult.NoConnection;
        }

        var account = _accountService.Account;
        if (account == null)
        {
            _logger.Warn("Unable to sync: user is not logged in.");
            return SyncResult.Error;
        }

        using (await _syncLock.LockAsync())
        {
            return await syncHandler(account);
        }
    }

    /// <summary>
    /// Takes one batch of added documents and the ids to remove, writes version info, updates
    /// documents and layers, marks current revisions within the batch, rewrites folder counts and
    /// publishes VersionsUpdatedMessage when the metadata lists version changes. The timings logged
    /// along the way measure each step.
    /// </summary>
    private async Task UpdateDocumentFromSync(Account account, Guid projectId, IDatabaseConnection db, SyncMetadata result, List<Document> documentAdded, List<Document> documentsToRemove)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        
        var docRepo = await db.GetRepository<Document>();
        var versionRepo = await db.GetRepository<Version>();
        // Not a copy: later steps change and rewrite the same Document objects that the caller
        // passed in.
        var documents = documentAdded;

        var previous = stopwatch.Elapsed;
        var versions = await versionRepo.List(v => v.ProjectId == projectId);
        previous = stopwatch.Elapsed;
        var versionedDocuments = UpdateVersionInfoInDocuments(documents, versions);
        await docRepo.InsertOrUpdateAll(versionedDocuments);
        //In case of version update the old version of document is not returned in documentsAdded so we need to fetch missing documents for this pass
        var missingVersionDocs = await docRepo.List(d => d.ProjectId == projectId && d.VersionName == null);
        if (missingVersionDocs.Any())
        {
            UpdateVersionInfoInDocuments(missingVersionDocs, versions);
            await docRepo.InsertOrUpdateAll(missingVersionDocs);
        }
        
        var layerRepo = await db.GetRepository<Layer>();
        // Documents in `documentsToRemove` are handled here together with their layers.
        await UpdateDocumentsAndRevisions(account, docRepo, layerRepo, versionedDocuments, documentsToRemove, projectId);
        
        _logger.Info($"UpdateDocumentFromSync: UpdateVersionInfoInDocuments in {stopwatch.Elapsed - previous}");
        previous = stopwatch.Elapsed;
        
        // Only revision chains with at least two new revisions in this batch are regrouped. If B
        // and C both have RevisionOf A, the group A holds B and C, and A is added when it is in
        // the same batch, giving [B, C, A]. A lone revision is left as written above.
        var documentGroups = documents
            .Where(d => d.RevisionOf != null)
            .GroupBy(d => d.RevisionOf)
            .Where(g => g.Count() > 1)
            .ToList();
        
        previous = stopwatch.Elapsed;
        foreach (var revisionGroup in documentGroups)
        {
            // The original is looked up only in this batch; an original stored earlier is not
            // fetched from the database.
            var initialRevisions = documents.FirstOrDefault(d => d.Id == revisionGroup.Key);
            var revisions = revisionGroup.ToList();
            if(initialRevisions != null)
                revisions.Add(initialRevisions);
            UpdateIsCurrentRevisionForGroup(revisions);
        }
        _logger.Info($"UpdateDocumentFromSync: UpdateIsCurrentRevisionForGroup for all revisions in {stopwatch.Elapsed - previous}");
        
        previous = stopwatch.Elapsed;
        // Written a second time because UpdateIsCurrentRevisionForGroup changed flags after the
        // earlier writes.
        await docRepo.InsertOrUpdateAll(documents);
        _logger.Info($"UpdateDocumentFromSync: Update docRepo in {stopwatch.Elapsed - previous}");

        previous = stopwatch.Elapsed;
        // Counts are taken from every stored document of the project, not only this batch, so the
        // totals include documents from earlier syncs.
        await UpdateFolderCounts(db, projectId, await docRepo.List(d => d.ProjectId == projectId));
        _logger.Info($"UpdateDocumentFromSync: UpdateFolderCounts in {stopwatch.Elapsed - previous}");

        previous = stopwatch.Elapsed;
        // A missing VersionDTO entry yields null, and `null > 0` is false, so no message is sent.
        var versionSync = result.Entities.FirstOrDefault(e => e.Name == "VersionDTO");
        if (versionSync?.Count > 0)
        {
            _messenger.Publish(new VersionsUpdatedMessage(this, projectId));
        }
        
        stopwatch.Stop();
        _logger.Info($"UpdateDocumentFromSync: took {stopwatch.Elapsed}");
    }

    /// <summary>
    /// Finds the local documents inside deleted projects, inside deleted folders, or deleted
    /// directly, merging the three lists with AddDistinctRange. It then hands the result to the
    /// smartlink and hyperlink services. It queries the local Document table, so only documents
    /// still stored locally are found.
    /// </summary>
    private async Task CleanUpCallouts(Account account, List<Guid> deletedProjectIds, List<Guid?> deletedFolderIds, List<Guid> deletedDocumentIds)
    {
        var userDb = await _db.GetUserDatabase(account);
        var documentRepo = await userDb.GetRepository<Document>();

        var deletedDocuments = //delete document from deleted project
            await documentRepo.List(deletedProjectIds,
                ids => d => ids.Contains(d.ProjectId));

        deletedDocuments.AddDistinctRange(// delete document from deleted folder
            await documentRepo.List(deletedFolderIds,
                ids => d => ids.Contains(d.ParentFolderId)));

        deletedDocuments.AddDistinctRange(// delete document from deleted documents
            await documentRepo.List(deletedDocumentIds,
                ids => d => ids.Contains(d.Id)));
            
        await _smartlinkService.CleanUp(account, deletedDocuments);
        await _hyperlinkService.CleanUp(account, deletedDocuments);
    }

    /// <summary>
    /// Sheet-text sync is cancelled first so it is not left running against tables that are dropped
    /// here. The cache and contexts are cleared so no earlier state outlives the reset. The method
    /// always reports WithUpdates, so the caller follows it with a list sync.
    /// </summary>
    private async Task<SyncResult> ForceCompleteSyncInternal(Account account)
    {
        _textService.CancelRunningSyncTask();
        _lastProjectStructures.Clear();
        await ResetSyncContexts();
        await DeleteSync(account);
        await DeleteStructure(account);
        await DeleteNonDirtyItems(account);
        await Vacuum(account);

        return SyncResult.WithUpdates;
    }

    /// <summary>
    /// A list sync that already started keeps the old context and clears its flag there.
    /// </summary>
    public async Task ResetSyncContexts()
    {
        using (await _projectListLock.LockAsync())
        {
            _projectListContext = new SyncContext();
        }
    }

    /// <summary>
    /// Drops the per-project sync records and the smartlink and layer sync info, then deletes the
    /// stored modified-since values for this account, so the next syncs start with no watermark.
    /// </summary>
    private async Task DeleteSync(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
        await projectSyncRepo.Drop(true);
        var documentHyperlinkSyncInfoRepo = await userDb.GetRepository<DocumentSmartlinkSyncInfo>();
        await documentHyperlinkSyncInfoRepo.Drop(true);
        var documentLayerSyncInfoRepo = await userDb.GetRepository<DocumentLayerSyncInfo>();
        await documentLayerSyncInfoRepo.Drop(true);

        await DeleteModifiedSinceValues(account.Id);
    }

    /// <summary>
    /// Drops structure tables from the user database and the sheet-text full-text table from the
    /// search database. Plan tables go through DropPlan, and the workflow, smart path and custom
    /// form services drop their own data for the account.
    /// </summary>
    private async Task DeleteStructure(Account account)
    {
        var userDb = await _db.GetUserDatabase(account);
        var searchDb = await _db.GetSearchDatabase(account);

        var organizationRepo = await userDb.GetRepository<Organization>();
        var projectRepo = await userDb.GetRepository<Project>();
        var projectSettingsRepo = await userDb.GetRepository<ProjectSettings>();
        var folderRepo = await userDb.GetRepository<Folder>();
        var documentRepo = await userDb.GetRepository<Document>();

        var versionRepo = await userDb.GetRepository<Version>();
        var tagRepo = await userDb.GetRepository<Tag>();

        var issueRepo = await userDb.GetRepository<Issue>();
        var issueCategoryRepo = await userDb.GetRepository<IssueCategory>();
        var issueTypeRepo = await userDb.GetRepository<IssueType>();
        var issueLocationRepo = await userDb.GetRepository<IssueLocation>();
        var issueCustomFieldRepo = await userDb.GetRepository<IssueCustomField>();
        var issueCustomValueRepo = await userDb.GetRepository<IssueCustomValue>();

        var issuePhotos = await userDb.GetRepository<IssuePhoto>();
        var issueHistoryRepo = await userDb.GetRepository<IssueHistory>();

        var hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
        var sheetTextRepo = await searchDb.GetFTSRepository<SheetText>();

        var documentSettingRepo = await userDb.GetRepository<DocumentSetting>();
        var folderLayerRepo = await userDb.GetRepository<FolderLayer>();
        var smartlinkRepo = await userDb.GetRepository<Smartlink>();
        var licensedModulesRepo = await userDb.GetRepository<LicensedModules>();
        var disciplinesRepo = await userDb.GetRepository<Discipline>();

        await organizationRepo.Drop(true);
        await projectRepo.Drop(true);
        await projectSettingsRepo.Drop(true);
        await folderRepo.Drop(true);
        await versionRepo.Drop(true);
        await documentRepo.Drop(true);
        await tagRepo.Drop(true);
        await issueRepo.Drop(true);
        await issueCategoryRepo.Drop(true);
        await issueTypeRepo.Drop(true);
        await issueLocationRepo.Drop(true);
        await issueCustomFieldRepo.Drop(true);
        await issueCustomValueRepo.Drop(true);
        await issuePhotos.Drop(true);
        await issueHistoryRepo.Drop(true);
        await sheetTextRepo.Drop(true);
        await documentSettingRepo.Drop(true);
        await folderLayerRepo.Drop(true);
        await hyperlinkRepo.Drop(true);
        await smartlinkRepo.Drop(true);
        await licensedModulesRepo.Drop(true);
        await disciplinesRepo.Drop(true);
        await DropPlan(userDb);

        await _workflowService.DeleteStructure(account);
        await _smartPathService.DeleteStructure(account);
        await _customFormService.DeleteStructure(account);
    }
}
