/*
 * Serves project data for the signed-in account, mostly from the per-user local database. It
 * refreshes users, licensed modules and shared access signatures from the backend clients when the
 * connectivity service reports a connection. Each method asks the database service for the
 * repositories it needs on every call; only timezones come from the common database. Settings
 * saved through SetSettings are published to a behavior subject, and observers see only non-null
 * values. Shared access signatures are looked up in an in-memory dictionary, then the database,
 * then the API, with one async lock so that concurrent callers lacking a valid signature fetch it
 * from the server once. Storage URIs are cached in memory from the project record, and
 * GetStorageInfo pairs a URI with a signature token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Threading;
using LannoDor.Database;
using LannoDor.Database.Entities;
using SharedAccessSignature = LannoDor.Database.Entities.SharedAccessSignature;
using LannoDor.Logging;
using MvvmCross;

namespace LannoDor.Core.Services;

public class ProjectService : IProjectService
{
    private readonly IProjectServiceClient _client;

    private readonly IOrganizationServiceClient _orgClient;
    private readonly IAccountService _accountService;
    private readonly IDocumentService _documentService;
    private readonly IConnectivityService _connectivityService;
    private readonly IDatabaseService _db;
    private readonly LannoDor.Logging.ILogger _logger;
    /// <summary>
    /// Seeded with null so it can exist before any settings are known. GetAndObserveProjectSettings
    /// filters that null out, so subscribers receive nothing until the first SetSettings call.
    /// GetSettings reads the database and does not publish here.
    /// </summary>
    private readonly ISubject<ProjectSettings> _currentProjectSettings = new BehaviorSubject<ProjectSettings>(null);

    /// <summary>
    /// In-memory signature cache keyed by project id, filled from database reads and API responses.
    /// Entries are never removed in this class, so an expired signature can stay here; callers
    /// check it with IsValid before use.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SharedAccessSignature> _sasDictionary =
        new ConcurrentDictionary<Guid, SharedAccessSignature>();

    /// <summary>
    /// Filled once per project from the project record and never refreshed here. A StorageUri
    /// changed later in the database is not seen until the service instance is replaced.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Uri> _storageUriDictionary = new ConcurrentDictionary<Guid, Uri>();

    /// <summary>
    /// One lock for all projects, so a server fetch for one project also holds up fetches for the
    /// others.
    /// </summary>
    private readonly AsyncLock _sasLock = new AsyncLock();

    public ProjectService(IProjectServiceClient client, IOrganizationServiceClient orgClient, IAccountService accountService,
        IDatabaseService databaseService, IDocumentService documentService, IConnectivityService connectivityService,
        ILoggerFactory loggerFactory)
    {
        _accountService = accountService;
        _db = databaseService;
        _client = client;
        _orgClient = orgClient;
        _documentService = documentService;
        _connectivityService = connectivityService;
        _logger = loggerFactory.GetLogger<ProjectService>();
    }

    public IObservable<ProjectSettings> GetAndObserveProjectSettings()
    {
        return _currentProjectSettings.Where(x => x != null);
    }

    /// <summary>
    /// Returns project info without folders or documents
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<Project> GetSimpleProject(Guid id)
    {
        // Projects live in the per-user database, while timezones come from the shared common
        // database.
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Project> projectRepo = await userDb.GetRepository<Project>();

        IDatabaseConnection commonDb = await _db.GetCommonDatabase();
        IRepository<Timezone> timezoneRepo = await commonDb.GetRepository<Timezone>();

        // Find yields null for an unknown id, and the method then returns null without touching a
        // timezone.
        Project project = await projectRepo.Find(id);

        if (project != null)
        {
            // The fallback below covers two cases: the project has no TimezoneId, or the lookup
            // found no matching row.
            if (project.TimezoneId.HasValue)
            {
                project.Timezone = await timezoneRepo.Find(project.TimezoneId.Value);
            }

            // this shouldn't happen and is used only as a fail-safe
            if (project.Timezone == null)
            {
                // The default is assigned only on the returned object and is not written back to
                // the project repository.
                project.Timezone = new Timezone() { BaseUtcOffsetHours = -5.0, SupportsDaylightSavingTime = true };
            }
        }

        return project;
    }

    /// <summary>
    /// Gets only the current user's <see cref="ProjectRole"/> for the project (cache only)
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ProjectRole> GetProjectRole(Guid id)
    {
        Project project = await GetSimpleProject(id);
        // The role comes from the locally cached project row; no backend call is made.
        return project.ProjectRole;
    }

    /// <summary>
    /// A project that forces additional information on issue completion requires its issues to
    /// follow the template.
    /// </summary>
    public async Task<bool> IsTemplateRequired(Guid projectId)
    {
        Project? project = await GetSimpleProject(projectId);
        // Yields false both when no project row exists and when the flag has no value.
        return project?.ForceAdditionalInformationsOnIssueCompletion ?? false;
    }

    /// <summary>
    /// Loads only root-level documents and folders, those with no parent folder. The cancellation
    /// token is checked after each awaited step rather than passed into the repository calls.
    /// </summary>
    public async Task<ProjectFull> GetProject(Guid id, bool currentRevisionOnly = false, CancellationToken token = default(CancellationToken))
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Project> projectRepo = await userDb.GetRepository<Project>();
        IRepository<Document> documentRepo = await userDb.GetRepository<Document>();
        IRepository<Folder> folderRepo = await userDb.GetRepository<Folder>();

        Project source = await projectRepo.Find(id);
        token.ThrowIfCancellationRequested();


        if (source == null)
        {
            // Unlike GetSimpleProject, a missing project here is an error rather than a null
            // result.
            throw new Exception($"Could not find project {id} for user {_accountService.Account.Id}...");
        }

        ProjectFull result = new ProjectFull(source);


        var documentsQuery = documentRepo.AsQueryable().Where(d => d.ProjectId == id && d.ParentFolderId == null);

        // fetch current revision documents and fix issue if side-by-side are not associated
        if (currentRevisionOnly)
            documentsQuery = documentsQuery.Where(x => x.IsCurrentRevision);

        List<Document> documents = await documentsQuery.ToListAsync();
        token.ThrowIfCancellationRequested();

        if (currentRevisionOnly)
        {
            // This runs only for the current-revision query, and the helper's returned list
            // replaces the one just queried.
            documents = await DocumentHelper.FixSideBySideRevisionsIfNeeded(documentRepo, documents, _logger, id);
        }

        result.Documents = documents;

        // Folders are not filtered by IsActive here, unlike in the offline-mode variant.
        result.Folders = await folderRepo.List(f => f.ProjectId == id && f.ParentFolderId == null);
        token.ThrowIfCancellationRequested();

        return result;
    }

    /// <summary>
    /// Builds the view of a project that works offline. It includes only active current-revision
    /// root documents that have a completed download record, plus active folders passed through the
    /// offline filter.
    /// </summary>
    public async Task<ProjectFull> GetOfflineModeProject(Guid id)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Project> projectRepo = await userDb.GetRepository<Project>();
        IRepository<Document> documentRepo = await userDb.GetRepository<Document>();
        IRepository<Folder> folderRepo = await userDb.GetRepository<Folder>();
        IRepository<DownloadedItem> downloadedRepo = await userDb.GetRepository<DownloadedItem>();

        Project source = await projectRepo.Find(id);

        if (source == null)
        {
            throw new Exception($"Could not find project {id} for user {_accountService.Account.Id}...");
        }

        ProjectFull result = new ProjectFull(source);

        // Inactive documents and earlier revisions are excluded at query time.
        List<Document> documentsQuery = await documentRepo.List(d =>
            d.ProjectId == id && d.ParentFolderId == null && d.IsCurrentRevision && d.IsActive);

        // Folder-type download records are excluded, so only completed document downloads for this
        // project are matched.
        List<DownloadedItem> downloadItemsForProject = await downloadedRepo.List(
            item => item.Status == DownloadStatus.Completed && item.ProjectId == id &&
                    item.Type != ItemType.Folder);

        // A document is kept when some completed download record has the same Id. For example,
        // three root documents with completed downloads for two of them leave two documents.
        result.Documents = documentsQuery
            .Where(doc => downloadItemsForProject.Any(item => item.Id == doc.Id)).ToList();

        List<Folder> folders = await folderRepo.List(f => f.ProjectId == id && f.IsActive);

        // All active folders of the project, at every depth, go to the filter together with a null
        // parent id and the download records; its result becomes the folder list.
        result.Folders = folders.FilterFoldersWithOffline(null, downloadItemsForProject);

        return result;
    }

    public async Task<List<Project>> GetActiveProjects()
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Project> projectRepo = await userDb.GetRepository<Project>();
        // Any status other than Archive or Closed counts as active.
        return await projectRepo.List(p =>
            p.StatusType != ProjectStatusType.Archive && p.StatusType != ProjectStatusType.Closed);
    }

    public async Task<IEnumerable<Client.Entities.Version>> GetVersionsOrderedByDateDescending(Guid projectId)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Client.Entities.Version> versionRepo = await userDb.GetRepository<Client.Entities.Version>();

        // Hidden and inactive versions are dropped, and the repository sorts on Date.
        return await versionRepo.List(x => x.ProjectId == projectId && !x.IsHidden && x.IsActive,
            x => x.Date, true);
    }

    public async Task<IEnumerable<string>> GetTagsOrderedByName(Guid projectId, Guid? folderId)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Folder> folderRepo = await userDb.GetRepository<Folder>();
        IRepository<Tag> tagRepo = await userDb.GetRepository<Tag>();

        IList<Tag> tags;
        // Without a folder, every tag of the project is returned, whichever folder it belongs to.
        if (folderId == null)
        {
            tags = await tagRepo.List(
                x => x.ProjectId == projectId,
                x => x.Name);
        }
        else
        {
            List<Folder> folders = await folderRepo.List(x => x.ProjectId == projectId);
            // The starting folder is included, so the tags of the documents listed in it are offered.
            IEnumerable<Guid?> allSubfolderIds = _documentService
                .GetAllSubfoldersOfFolder(folders, folderId.Value, true)
                .Select(f => (Guid?)f.Id);

            // The subtree ids and a function that builds the predicate from an id collection are
            // handed to the repository together, and results are sorted by name.
            tags = await tagRepo.List(allSubfolderIds, ids =>
                x => x.ProjectId == projectId && ids.Contains(x.FolderId), x => x.Name);
        }

        // Several tag rows can share a name, so names are deduplicated. Distinct keeps the first
        // occurrence in order, which preserves the name ordering: rows A, A, B give A, B.
        return tags.Select(x => x.Name).Distinct();
    }

    public async Task<bool> IsAdmin(Guid projectId, Guid userId)
    {
        // Uses only the local copy and includes disabled users. A disabled user with an Admin role
        // still counts, as does any role ordered above Admin.
        var users = await GetUsers(projectId, includeDisabled: true, skipGetFromBackend: true);
        return users.Any(user => user.UserId == userId && user.ProjectRole >= ProjectRole.Admin);
    }

    /// <summary>
    /// Gets project users from the local db, retrieving it from the backend first (if possible)
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="skipCurrentUser"></param>
    /// <param name="includeDisabled"></param>
    /// <param name="skipGetFromBackend">typically used when leaving a project (the API will fail if we request it)</param>
    /// <returns></returns>
    public async Task<IEnumerable<User>> GetUsers(Guid projectId, bool skipCurrentUser = false, bool includeDisabled = false,
        bool skipGetFromBackend = false)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<User> userRepo = await userDb.GetRepository<User>();

        // When skipped, offline, or when the server call fails, the method falls through to
        // whatever the local database already holds.
        if (!skipGetFromBackend && _connectivityService.IsConnected)
        {
            var serverResult = await _client.GetUsersForProject(projectId);

            if (serverResult.IsSuccessful)
            {
                // update our local copies
                List<User> usersToSave = new List<User>();

                // An entry is dropped only when it is both a pending invite and active, or when it
                // has no Id. A pending invite that is inactive is kept.
                UserProject[] usersToKeep =
                    serverResult.Payload.Where(x => !(x.IsInvitePending && x.IsActive) && x.Id.HasValue)
                        .ToArray();
                var usersInLocalDb = await userRepo
                    .AsQueryable()
                    .Where(x => x.ProjectId == projectId)
                    .ToListAsync();

                foreach (UserProject userToKeep in usersToKeep)
                {
                    // Local rows are matched by UserId. A new row gets a fresh local Id, and
                    // reading UserProjectRelationId.Value throws when the server sent no relation
                    // id for a new user.
                    User existing = usersInLocalDb.FirstOrDefault(x => x.UserId == userToKeep.Id) ?? new User
                    {
                        Id = Guid.NewGuid(),
                        UserId = userToKeep.Id.Value,
                        ProjectId = projectId,
                        UserProjectRelationId = userToKeep.UserProjectRelationId.Value
                    };

                    // Existing rows keep their local Id and relation id, but their profile, role
                    // and active flag are overwritten with the server values.
                    existing.Email = userToKeep.Email;
                    existing.FirstName = userToKeep.FirstName;
                    existing.LastName = userToKeep.LastName;
                    existing.ProjectRole = userToKeep.ProjectRole;
                    existing.IsActive = userToKeep.IsActive;

                    usersToSave.Add(existing);
                }

                if (usersToSave.Any())
                {
                    await userRepo.InsertOrUpdateAll(usersToSave);
                }


                // remove any project users that are no longer a part of the project
                Guid[] userIdsToKeep = usersToKeep.Select(u => u.Id!.Value).ToArray();

                // Local rows whose user is not in the kept set are deleted. This includes users
                // excluded above as active pending invites. For example, server A (active) and B
                // (pending and active) with local A, B and C leave only A.
                User[] usersToRemove = usersInLocalDb
                    .Where(x => !userIdsToKeep.Contains(x.UserId))
                    .ToArray();

                if (usersToRemove.Any())
                {
                    await userRepo.DeleteAll(usersToRemove, x => x.Id);
                }
            }
        }


        // return the results from the db
        List<User> result = await userRepo.List(x => x.ProjectId == projectId);

        if (skipCurrentUser)
        {
            // Compares the project user's UserId with the account id, not the row's local Id.
            result = result.Where(x => x.UserId != _accountService.Account.Id).ToList();
        }

        // Inactive users are removed unless the caller asks for them, for example IsAdmin.
        if (!includeDisabled)
            result = result.Where(x => x.IsActive).ToList();


        return result;
    }

    public async Task<IEnumerable<Discipline>> GetDisciplines(Guid projectId)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Discipline> disciplineRepo = await userDb.GetRepository<Discipline>();

        return await disciplineRepo.List(u => u.ProjectId == projectId && u.IsActive);
    }

    /// <summary>
    /// Gets a project user from the local db
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public async Task<User> GetUser(Guid projectId, Guid userId)
    {
        IDatabaseConnection db = await _db.GetUserDatabase(_accountService.Account);
        IRepository<User> userRepo = await db.GetRepository<User>();

        // A matching row is expected here: the lookup uses FirstAsync rather than a nullable Find.
        return await userRepo
            .AsQueryable()
            .FirstAsync(u => u.ProjectId == projectId && u.UserId == userId);
    }

    /// <summary>
    /// Exports a project with documents and/or folders,
    /// saves the resulting <see cref="ExportArchive"/> on the server and returns the server's response for the archive
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="isShare"></param>
    /// <param name="folderIds"></param>
    /// <param name="documentIds"></param>
    /// <param name="name"></param>
    /// <param name="filter"></param>
    /// <returns>The export response, or null if the request failed</returns>
    public async Task<ExportArchiveResponse> Export(Guid projectId, bool isShare, List<Guid> folderIds = null,
        List<Guid> documentIds = null, string name = null,
        ExportArchiveFilter filter = null, ArchiveType archiveType = ArchiveType.Zip)
    {
        // Older overload. It wraps its optional arguments into a single document set, and only
        // when at least one of them is given; otherwise an empty set list is sent.
        var documentSets = new List<ExportArchiveDocumentSet>();

        // for backward compatability
        if (folderIds != null || documentIds != null || !string.IsNullOrEmpty(name))
        {
            documentSets.Add(new ExportArchiveDocumentSet
                { DocumentIds = documentIds, FolderIds = folderIds, Name = name } );
        }

        return await Export(projectId, isShare, documentSets, filter, archiveType);
    }

    public async Task<ExportArchiveResponse> Export(Guid projectId, bool isShare,
        List<ExportArchiveDocumentSet> documentSets, ExportArchiveFilter filter = null, ArchiveType archiveType = ArchiveType.Zip)
    {
        //make sure measures are saved before export
        await MvvmCross.Mvx.IoCProvider.Resolve<AnnotationService>().SaveAllMeasures().Safe();

        ExportArchive exportZip = new ExportArchive
        {
            IsShare = isShare,
            ContentDefinition = new ContentDefinition
            {
                ArchiveType = archiveType,
                DocumentSets = documentSets,
                Filters = filter
            },
        };

        var serverResult = await _client.Export(projectId, exportZip);

        // A failed response becomes null, and no error detail reaches the caller.
        return serverResult.IsSuccessful ? serverResult.Payload : null;
    }

    public async Task<ProjectSettings> GetSettings(Guid projectId)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<ProjectSettings> projectSettingsRepo = await userDb.GetRepository<ProjectSettings>();

        // Cache
        ProjectSettings settings = await projectSettingsRepo.Find(projectId);

        // The default object is not saved. It only supplies SyncSearchOnlyLastRevision as true
        // when the project has no stored settings.
        return settings ?? new ProjectSettings()
        {
            ProjectId = projectId,
            SyncSearchOnlyLastRevision = true
        };
    }

    public async Task SetSettings(ProjectSettings settings)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<ProjectSettings> projectSettingsRepo = await userDb.GetRepository<ProjectSettings>();

        // A shallow copy carrying these eight properties, so the stored and published object is
        // not the caller's instance. Any other property of the argument is dropped.
        ProjectSettings newSettings = new ProjectSettings()
        {
            ProjectId = settings.ProjectId,
            SearchSetting = settings.SearchSetting,
            SyncSearchOnlyLastRevision = settings.SyncSearchOnlyLastRevision,
            IssueSortDirection = settings.IssueSortDirection,
            GroupByStatus = settings.GroupByStatus,
            IssueSortMethod = settings.IssueSortMethod,
            AnnotationFilterSettings = settings.AnnotationFilterSettings,
            TakeoffFilterSettings = settings.TakeoffFilterSettings
        };

        await projectSettingsRepo.InsertOrUpdate(newSettings);
        // Published only after the save completes, so observers see a value that is already
        // persisted.
        _currentProjectSettings.OnNext(newSettings);
    }

    public Task NotifyGenerateThumbnailJob(Guid projectId, Guid photoId)
    {
        return _client.NotifyGenerateThumbnailJob(projectId, photoId);
    }

    public async Task<LicensedModules> GetLicensedModules(Guid projectId, Guid projectOrganizationId, bool skipGetFromBackend = false)
    {
        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<LicensedModules> licensedModulesRepo = await userDb.GetRepository<LicensedModules>();

        LicensedModules modules = await licensedModulesRepo.Find(projectId);

        // Fetches when nothing is cached, or when the caller does not ask to skip the backend, and
        // only while connected. A cached row with the skip flag set is returned as is.
        if ((modules == null || !skipGetFromBackend) && _connectivityService.IsConnected)
        {
            // The organization and project requests run one after the other, and both must
            // succeed. Otherwise the cached row, possibly null, is kept.
            var orgRequest = await _orgClient.GetLicensedModuleForOrganization(projectOrganizationId);
            var request = await _client.GetLicensedModules(projectId);

            if (request.IsSuccessful && orgRequest.IsSuccessful)
            {
                // The project payload is augmented with the organization flags and stored under
                // the project id.
                modules = request.Payload;
                modules.ProjectId = projectId;
                modules.OrganizationDailyReport = orgRequest.Payload.DailyReport;
                modules.OrganizationWorkflow = orgRequest.Payload.Workflow;
                modules.OrganizationCustomForms = orgRequest.Payload.CustomForms;
                modules.OrganizationScheduler = orgRequest.Payload.Scheduler;
                await licensedModulesRepo.InsertOrUpdate(modules);
            }
        }

        // Never returns null; with no cache and no successful fetch, an empty modules object for
        // the project is returned.
        modules ??= new LicensedModules { ProjectId = projectId };

        return modules;
    }

    /// <summary>
    /// Gets an SAS token for the given projectId to be used in resource uploads.
    /// Resource uploads are a way to upload large files (like video) into our backend storage.
    /// This does NOT usually use the caching mechanism, since we need a fresh SAS token for every upload.
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    public Task<string> GetSharedAccessSignatureForResourceUploadBlob(Guid projectId, string path)
    {
        // Goes straight to the client with no caching, so each upload gets its own signature.
        return _client.GetSharedAccessSignatureForResourceUploadBlob(projectId, path);
    }

    /// <summary>
    /// Gets the result of <see cref="GetOrUpdateSharedAccessSignature"/> (the SAS token) database model as string for easier assignment inside the apps.
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    public async Task<string> GetOrUpdateSharedAccessToken(Guid projectId, CancellationToken token = default(CancellationToken))
    {
        SharedAccessSignature sas = await GetOrUpdateSharedAccessSignature(projectId, token);

        token.ThrowIfCancellationRequested();

        // No signature is available when offline or when the server returned none. The caller then
        // gets an empty string and the connectivity state is logged.
        if (sas == null)
        {
            _logger.Warn($"Returning an empty SAS, connectivity: {_connectivityService.IsConnected}");
            return string.Empty;
        }

        return sas.Token;
    }

    /// <summary>
    /// Gets the SAS from the db if it is found and a valid. If it is not valid (ie access is denied due to expiration)
    /// it queries the backend for a new one.
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    private async Task<SharedAccessSignature> GetOrUpdateSharedAccessSignature(Guid projectId, CancellationToken token)
    {
        // this might return an expired or invalid sas
        var sas = await GetSharedAccessSignatureFromCache(projectId);
        // The comparison with true treats a null signature as invalid. A signature failing the
        // check, with the expiring-soon margin, falls through to a refresh.
        if (sas?.IsValid(Settings.Constants.Caching.ProjectReadSasExpiringSoon) == true)
        {
            return sas;
        }
        
        token.ThrowIfCancellationRequested();
        
        // Offline, even an expired cached signature is not returned; the caller gets null.
        if (!_connectivityService.IsConnected)
        {
            _logger.Trace("Trying to update SAS while offline, ignoring");
            return null;
        }

        // lock to ensure we get from the server only once (on concurrency scenarios)
        using (await _sasLock.LockAsync())
        {
            // check if we got the sas while we were waiting
            sas = await GetSharedAccessSignatureFromCache(projectId);
            // Another caller may have stored a fresh signature while this one waited on the lock,
            // so re-reading here avoids a second server request.
            if (sas?.IsValid(Settings.Constants.Caching.ProjectReadSasExpiringSoon) == true)
            {
                // no need to log, already logged when above
                return sas;
            }
            
            // still not valid, request from server
            _logger.Trace("Invalid SAS, requesting one");
            return await GetSharedAccessSignatureFromAPI(projectId, token);
        }
    }

    private async Task<SharedAccessSignature> GetSharedAccessSignatureFromAPI(Guid projectId, CancellationToken token)
    {
        // A null or empty string from the client is the only failure signal checked here.
        string result = await _client.GetSharedAccessSignature(projectId);

        token.ThrowIfCancellationRequested();

        if (!string.IsNullOrEmpty(result))
        {
            // The expiration is computed locally from the current time plus the configured
            // lifetime, not read from the token.
            var sas = new SharedAccessSignature
            {
                ProjectId = projectId,
                Token = result,
                Expiration = DateTimeOffset.Now.Add(Settings.Constants.Caching.ProjectReadSasExpiration)
            };

            IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
            IRepository<SharedAccessSignature> sasRepo = await userDb.GetRepository<SharedAccessSignature>();

            // Saved to the database first and then the memory cache. AddOrUpdate replaces an
            // expired in-memory entry, which TryAdd in the cache path would not do.
            await sasRepo.InsertOrUpdate(sas);
            _sasDictionary.AddOrUpdate(projectId, sas, (_, __) => sas);

            _logger.Trace("SAS received from server");

            return sas;
        }

        _logger.Warn("No valid SAS received from server!");
        return null;
    }

    private async Task<SharedAccessSignature> GetSharedAccessSignatureFromCache(Guid projectId)
    {
        // A memory hit is returned even if expired; the caller decides validity.
        if (_sasDictionary.ContainsKey(projectId))
        {
            _logger.Trace("Returning SAS found in cache");
            return _sasDictionary[projectId];
        }

        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<SharedAccessSignature> sasRepo = await userDb.GetRepository<SharedAccessSignature>();

        SharedAccessSignature sas = await sasRepo.Find(projectId);

        if (sas == null)
        {
            return null;
        }

        _logger.Trace("Returning SAS found in db");

        // TryAdd keeps an entry another thread may have added meanwhile, but this call still
        // returns the database copy.
        _sasDictionary.TryAdd(projectId, sas);
        return sas;
    }

    public async Task<Uri> GetStorageUri(Guid projectId)
    {
        // A missing project returns null without caching, so later calls retry the database.
        if (_storageUriDictionary.ContainsKey(projectId))
        {
            return _storageUriDictionary[projectId];
        }

        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account);
        IRepository<Project> projectRepo = await userDb.GetRepository<Project>();

        Project project = await projectRepo.Find(projectId);

        if (project == null)
        {
            return null;
        }

        // A null StorageUri on an existing project is cached too and returned from memory
        // afterward.
        _storageUriDictionary.TryAdd(projectId, project.StorageUri);
        return project.StorageUri;
    }

    public async Task<StorageInfo> GetStorageInfo(Guid projectId)
    {
        var storageUri = await GetStorageUri(projectId);
        // No cancellation token is passed, and an empty token string reaches StorageInfo.Create
        // when no signature is available.
        var sas = await GetOrUpdateSharedAccessToken(projectId);
        return StorageInfo.Create(storageUri, sas);
    }
}
