/*
 * Syncs an organization's custom form catalog, a project's form assignments and the reference data
 * sets into the signed-in account's user database, and answers local queries over the stored rows.
 * SyncDown merges concurrent calls for one project into a single run and queues runs behind an
 * async lock. Each run checks connectivity, the project's organization and feature availability.
 * It then refreshes assignments, pages through the catalog and fetches definitions only for new or
 * re-versioned forms. Finally it removes forms the server no longer lists, along with their
 * drafts, and syncs reference data the same way. The read methods touch only stored rows, so they
 * reflect the last completed sync.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.CustomForms;
using LannoDor.Core.Threading;
using LannoDor.Database;
using LannoDor.Logging;
using LannoDor.Settings;
using FeatureFlags = LannoDor.Settings.FeatureFlags;
using Newtonsoft.Json.Linq;

namespace LannoDor.Core.Services
{
    public partial class CustomFormService : ICustomFormService
    {
        readonly ICustomFormServiceClient _customFormServiceClient;
        readonly IDatabaseService _databaseService;
        readonly IAccountService _accountService;
        readonly IProjectService _projectService;
        readonly IFeatureService _featureService;
        readonly IConnectivityService _connectivityService;
        readonly ICustomFormsService _customFormsService;
        readonly IFileManager _fileManager;
        readonly IStorageLocationService _storageLocationService;
        readonly ILogger _logger;
        /// <summary>
        /// Held for the whole of each SyncDownInternal, so at most one sync writes to the database
        /// at a time, even when runs are for different projects.
        /// </summary>
        readonly AsyncLock _syncDownLock = new();
        /// <summary>
        /// Guards _currentSyncDown and _currentSyncDownProjectId, which SyncDown reads and replaces
        /// as a pair.
        /// </summary>
        readonly object _syncDownGate = new();
        Task<IReadOnlyList<CustomFormDTO>> _currentSyncDown;
        Guid _currentSyncDownProjectId;
        /// <summary>
        /// Guards _currentUpload in the same way for the submission upload run.
        /// </summary>
        readonly object _uploadLock = new();
        Task _currentUpload;
        /// <summary>
        /// SubmissionsFolder names the spool folder under the persistent data path.
        /// SubmissionFailedErrorCode is the error message that marks a 502 as coming from the form
        /// application itself.
        /// </summary>
        const string SubmissionsFolder = "custom-form-submissions";
        const string SubmissionFailedErrorCode = "custom_form_submission_failed";

        public CustomFormService(
            ICustomFormServiceClient customFormServiceClient,
            IDatabaseService databaseService,
            IAccountService accountService,
            IProjectService projectService,
            IFeatureService featureService,
            IConnectivityService connectivityService,
            ICustomFormsService customFormsService,
            IFileManager fileManager,
            IStorageLocationService storageLocationService,
            ILoggerFactory loggerFactory)
        {
            _customFormServiceClient = customFormServiceClient;
            _databaseService = databaseService;
            _accountService = accountService;
            _projectService = projectService;
            _featureService = featureService;
            _connectivityService = connectivityService;
            _customFormsService = customFormsService;
            _fileManager = fileManager;
            _storageLocationService = storageLocationService;
            // The logger is resolved once per service and shared by the draft and submission
            // methods of this class.
            _logger = loggerFactory.GetLogger<CustomFormService>();
        }

        /// <summary>
        /// Passes straight to the client with no account or feature check.
        /// </summary>
        public Task<ServerResult<CustomFormTokenDTO>> MintToken(Guid organizationId) =>
            _customFormServiceClient.MintToken(organizationId);

        /// <summary>
        /// Runs forms sync once at a time – concurrent callers share the same run
        /// instead of each fetching the full form catalog, and never see a half-synced database.
        /// </summary>
        public Task<IReadOnlyList<CustomFormDTO>> SyncDown(Guid projectId)
        {
            lock (_syncDownGate)
            {
                // A new run starts when there is none, the last one finished, or another project
                // is asked for. Example: A calls SyncDown(P1), and B calls SyncDown(P1) before
                // that run ends, so both await the same Task. Then C calls SyncDown(P2), which
                // starts a second run that waits on the lock. A later P1 call starts a third run,
                // because the stored project is now P2.
                if (_currentSyncDown == null || _currentSyncDown.IsCompleted || _currentSyncDownProjectId != projectId)
                {
                    _currentSyncDownProjectId = projectId;
                    _currentSyncDown = SyncDownAfterPreviousRun(projectId);
                }
                return _currentSyncDown;
            }
        }

        async Task<IReadOnlyList<CustomFormDTO>> SyncDownAfterPreviousRun(Guid projectId)
        {
            // The Task is shared before the lock is taken, so callers that join a queued run also
            // wait behind the run ahead of it.
            using (await _syncDownLock.LockAsync())
                return await SyncDownInternal(projectId);
        }

        async Task<IReadOnlyList<CustomFormDTO>> SyncDownInternal(Guid projectId)
        {
            // Offline, an empty list is returned, the same result as a sync that found nothing
            // new.
            if (!_connectivityService.IsConnected)
                return [];

            var project = await _projectService.GetSimpleProject(projectId);
            // A project without an organization has no catalog to sync.
            if (project.OrganizationId == null)
                return [];

            var organizationId = project.OrganizationId.Value;

            if (!await IsCustomFormsAvailable(projectId, organizationId))
                return [];

            // Assignments are refreshed first. If that fails it is only logged, and the catalog
            // sync still goes ahead.
            await SyncProjectForms(organizationId, projectId);

            var forms = new List<CustomFormDTO>();
            var page = 1;
            ServerResult<PaginatedResponse<CustomFormDTO>> result;
            // Pages are read from 1 until the server marks the response complete. Any failed page
            // returns before anything is written, so a partial list can never make the removal
            // step below delete forms that sat on pages that were not read.
            do
            {
                result = await _customFormServiceClient.ListForms(organizationId, page);

                if (!result.IsSuccessful)
                {
                    result.LogException();
                    return [];
                }

                forms.AddRange(result.Payload.Data);
                page++;
            } while (!result.Payload.IsCompleted);

            // The listed forms are stamped with the organization so the OrganizationId filters in
            // the read methods and in the removal step find them.
            foreach (var form in forms)
                form.OrganizationId = organizationId;

            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var repo = await db.GetRepository<CustomFormDTO>();

            var existingForms = await repo.List(f => f.OrganizationId == organizationId);
            var existingById = existingForms.ToDictionary(f => f.Id);

            // Changed means new or carrying a different Version. Example: stored {1: v3, 2: v1}
            // and server {1: v3, 2: v2, 4: v1} make 2 and 4 changed, and nothing removed. If the
            // server stopped listing 2, the stored row for 2 would be removed.
            var changedForms = forms
                .Where(f => !existingById.TryGetValue(f.Id, out var existing) || existing.Version != f.Version)
                .ToArray();
            var removedForms = existingForms
                .Where(e => forms.All(f => f.Id != e.Id))
                .ToArray();

            var changedFormIds = new HashSet<long>(changedForms.Select(f => f.Id));
            var formIdsToSkip = new HashSet<long>();
            foreach (var form in forms)
            {
                // Unchanged forms are still written back below, so they carry over the stored
                // definition instead of an empty one.
                if (!changedFormIds.Contains(form.Id))
                {
                    // Unchanged forms keep the definition already stored.
                    if (existingById.TryGetValue(form.Id, out var unchanged))
                        form.Definition = unchanged.Definition;
                    continue;
                }

                // The definition is requested in the format the SDK service requires.
                var definitionResult = await _customFormServiceClient.GetForm(organizationId, form.Id, _customFormsService.RequiredFormat);
                if (definitionResult.IsSuccessful)
                {
                    form.Definition = definitionResult.Payload.Definition;
                    continue;
                }

                definitionResult.LogException();

                if (existingById.TryGetValue(form.Id, out var existing))
                {
                    // Keep the definition we already have rather than storing an empty form.
                    form.Definition = existing.Definition;
                    // Rolling Version back to the stored one makes the next sync see the form as
                    // changed again and retry the fetch.
                    form.Version = existing.Version;
                    continue;
                }

                // No definition to display, so the form is not offered for now.
                formIdsToSkip.Add(form.Id);
            }

            // Removals happen before the upsert. Forms in formIdsToSkip are new forms with no
            // definition, so they are not stored and will count as changed on the next run.
            await repo.DeleteAll(removedForms, f => f.Id);
            await repo.InsertOrUpdateAll(forms.Where(f => !formIdsToSkip.Contains(f.Id)).ToArray());

            // Draft pruning uses every id the server listed, including skipped ones, so only
            // drafts of forms truly gone from the catalog are deleted.
            await DeleteDraftsOfFormsNotInCatalog(organizationId, forms.Select(f => f.Id).ToHashSet());

            // Reference data is synced last. Its failures are only logged and do not change the
            // result.
            await SyncReferenceData(organizationId);

            // The returned forms are the ones detected as new or changed, including those whose
            // definition could not be fetched.
            return changedForms;
        }

        /// <summary>
        /// Syncs the forms assigned to this project.
        /// </summary>
        async Task SyncProjectForms(Guid organizationId, Guid projectId)
        {
            var result = await _customFormServiceClient.ListProjectForms(organizationId, projectId);
            if (!result.IsSuccessful)
            {
                // On failure the stored assignments stay as they were.
                result.LogException();
                return;
            }

            // A null payload counts as an empty list, which removes every stored assignment of the
            // project. Duplicate root version ids collapse into one.
            var rootVersionIds = new HashSet<long>((result.Payload ?? []).Select(f => f.RootVersionId));

            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var repo = await db.GetRepository<CustomFormProjectForm>();

            var existingRows = await repo.List(f => f.ProjectId == projectId);
            var existingRootVersionIds = new HashSet<long>(existingRows.Select(f => f.RootVersionId));

            // Assignments are diffed by RootVersionId: stored rows the server no longer lists are
            // deleted, and ids not yet stored are inserted as new rows.
            var removedRows = existingRows
                .Where(f => !rootVersionIds.Contains(f.RootVersionId))
                .ToArray();
            var addedRows = rootVersionIds
                .Where(rootVersionId => !existingRootVersionIds.Contains(rootVersionId))
                .Select(rootVersionId => new CustomFormProjectForm { ProjectId = projectId, RootVersionId = rootVersionId })
                .ToArray();

            await repo.DeleteAll(removedRows, f => f.Id);
            await repo.InsertAll(addedRows);
        }

        /// <summary>
        /// Reference data sets the synced forms depend on.
        /// </summary>
        async Task SyncReferenceData(Guid organizationId)
        {
            var sets = new List<CustomFormReferenceDataDTO>();
            var page = 1;
            ServerResult<PaginatedResponse<CustomFormReferenceDataDTO>> result;
            do
            {
                result = await _customFormServiceClient.ListReferenceData(organizationId, page);

                // As with forms, a failed page returns before any write, so no set is removed on
                // the basis of a partial list.
                if (!result.IsSuccessful)
                {
                    result.LogException();
                    return;
                }

                sets.AddRange(result.Payload.Data);
                page++;
            } while (!result.Payload.IsCompleted);

            // Stamped with the organization for the OrganizationId filters used in the removal
            // step and in GetReferenceDataSets.
            foreach (var set in sets)
                set.OrganizationId = organizationId;

            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var repo = await db.GetRepository<CustomFormReferenceDataDTO>();

            var existingSets = await repo.List(s => s.OrganizationId == organizationId);
            var existingById = existingSets.ToDictionary(s => s.Id);

            // Changed means a new id or a different Version, the same rule used for forms.
            var changedIds = new HashSet<long>(sets
                .Where(s => !existingById.TryGetValue(s.Id, out var existing) || existing.Version != s.Version)
                .Select(s => s.Id));
            var removedSets = existingSets
                .Where(e => sets.All(s => s.Id != e.Id))
                .ToArray();

            var setIdsToSkip = new HashSet<long>();
            foreach (var set in sets)
            {
                if (!changedIds.Contains(set.Id))
                {
                    // Unchanged sets keep the JSON already stored.
                    if (existingById.TryGetValue(set.Id, out var unchanged))
                        set.Content = unchanged.Content;
                    continue;
                }

                var contentResult = await _customFormServiceClient.GetReferenceData(organizationId, set.Id);
                if (contentResult.IsSuccessful)
                {
                    set.Content = contentResult.Payload.Content;
                    continue;
                }

                contentResult.LogException();

                if (existingById.TryGetValue(set.Id, out var existing))
                {
                    // Keep the JSON we already have rather than storing an empty set.
                    set.Content = existing.Content;
                    // The stored content is kept and the Version rolled back, so the next sync
                    // fetches the set again.
                    set.Version = existing.Version;
                    continue;
                }

                // A new set whose content could not be fetched is left out until a later sync
                // succeeds.
                setIdsToSkip.Add(set.Id);
            }

            await repo.DeleteAll(removedSets, s => s.Id);
            await repo.InsertOrUpdateAll(sets.Where(s => !setIdsToSkip.Contains(s.Id)).ToArray());
        }

        public async Task DeleteStructure(Account account)
        {
            // Drops the three synced tables for the given account, which need not be the current
            // one. Draft and submission tables are left untouched.
            var db = await _databaseService.GetUserDatabase(account, autoCreate: true);
            var formRepo = await db.GetRepository<CustomFormDTO>();
            await formRepo.Drop(true);

            var referenceDataRepo = await db.GetRepository<CustomFormReferenceDataDTO>();
            await referenceDataRepo.Drop(true);

            var projectFormRepo = await db.GetRepository<CustomFormProjectForm>();
            await projectFormRepo.Drop(true);
        }

        /// <summary>
        /// Whether the organization has some custom forms feature available.
        /// </summary>
        public async Task<bool> IsCustomFormsEnabled()
        {
            // Either flag enables the feature; the local flag is read only when the sync flag is
            // off.
            var webContentSelection = await _featureService.IsFeatureEnabled(FeatureFlags.CustomFormsSync).SafeOrDefault();
            return webContentSelection || await _featureService.IsFeatureEnabled(FeatureFlags.CustomFormsLocal).SafeOrDefault();
        }

        /// <summary>
        /// Whether the project has custom forms available – the organization has a custom forms feature
        /// and the project's licensed modules include custom forms.
        /// </summary>
        public async Task<bool> IsCustomFormsAvailable(Guid projectId, Guid organizationId, bool skipGetFromBackend = false)
        {
            if (!await IsCustomFormsEnabled())
                return false;

            // The project also needs the custom forms module licensed; skipGetFromBackend is
            // passed through to the project service unchanged.
            var licensedModules = await _projectService.GetLicensedModules(projectId, organizationId, skipGetFromBackend);
            return licensedModules.CustomForms;
        }

        public async Task<IReadOnlyList<CustomFormDTO>> GetForms(Guid organizationId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var repo = await db.GetRepository<CustomFormDTO>();
            // Reads stored rows only and never calls the server.
            return await repo.List(f => f.OrganizationId == organizationId);
        }

        /// <summary>
        /// Forms assigned to a project, based on the current catalog and the project's form assignments.
        /// </summary>
        public async Task<IReadOnlyList<CustomFormDTO>> GetProjectForms(Guid organizationId, Guid projectId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var projectFormRepo = await db.GetRepository<CustomFormProjectForm>();
            var projectForms = await projectFormRepo.List(f => f.ProjectId == projectId);

            // Forms are matched on RootVersionId, not on form Id. A project with no stored
            // assignments returns before the catalog is read.
            var rootVersionIds = new HashSet<long>(projectForms.Select(f => f.RootVersionId));
            if (rootVersionIds.Count == 0)
                return [];

            var forms = await GetForms(organizationId);
            return forms.Where(f => rootVersionIds.Contains(f.RootVersionId)).ToArray();
        }

        /// <summary>
        /// Cached definition of a form, or null when the form is unknown or belongs to another organization.
        /// </summary>
        public async Task<string> GetFormDefinition(Guid organizationId, long formId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var repo = await db.GetRepository<CustomFormDTO>();
            var form = await repo.Find(formId);
            // Lookup is by id alone, so the organization check is what hides a form belonging to
            // another organization.
            return form != null && form.OrganizationId == organizationId ? form.Definition : null;
        }

        public async Task<IReadOnlyList<CustomFormReferenceDataDTO>> GetReferenceDataSets(Guid organizationId)
        {
            var db = await _databaseService.GetUserDatabase(_accountService.Account, autoCreate: true);
            var repo = await db.GetRepository<CustomFormReferenceDataDTO>();
            return await repo.List(s => s.OrganizationId == organizationId);
        }

        /// <summary>
        /// Raw JSON of the reference data sets a form depends on, in the same order they are declared in the form definition.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetReferenceDataJson(Guid organizationId, long formId)
        {
            var definition = await GetFormDefinition(organizationId, formId);
            // A missing or unparsable definition yields no ids, and so an empty result.
            var referenceDataIds = ExtractReferenceDataIds(definition);
            if (referenceDataIds.Count == 0)
                return [];

            var sets = await GetReferenceDataSets(organizationId);
            var setsById = sets.ToDictionary(s => s.Id);

            // Ids with no stored set, or whose set has null content, are dropped silently, so the
            // result can be shorter than the id list.
            return referenceDataIds
                .Select(id => setsById.TryGetValue(id, out var set) ? set.Content : null)
                .Where(content => content != null)
                .ToArray();
        }

        /// <summary>
        /// Ids of the reference data sets a form definition depends on, in the order they are declared.
        /// </summary>
        static IReadOnlyList<long> ExtractReferenceDataIds(string definition)
        {
            if (string.IsNullOrEmpty(definition))
                return [];

            Newtonsoft.Json.Linq.JToken document;
            try
            {
                // A definition that is not valid JSON is logged and treated as having no reference
                // data.
                document = Newtonsoft.Json.Linq.JToken.Parse(definition);
            }
            catch (Exception e)
            {
                e.LogException("Could not parse a cached custom form definition for reference data extraction");
                return [];
            }

            var ids = new HashSet<long>();
            // The recursive JSONPath finds reference_data_id at any depth. Integers and numeric
            // strings are accepted, and other token types are ignored. Example:
            // {"a":{"reference_data_id":7},"b":[{"reference_data_id":"12"},{"reference_data_id":7}]}
            // gives the ids 7 and 12, because the repeated 7 collapses in the set.
            foreach (var token in document.SelectTokens("$..reference_data_id"))
            {
                if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                    ids.Add(token.Value<long>());
                else if (token.Type == Newtonsoft.Json.Linq.JTokenType.String && long.TryParse(token.Value<string>(), out var id))
                    ids.Add(id);
            }
            return ids.ToArray();
        }
    }
}
