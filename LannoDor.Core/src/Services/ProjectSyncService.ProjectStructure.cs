/*
 * Keeps a user's local database in step with server project data: it wipes a project's structure
 * and sync records, deletes synced annotations and similar items, compacts the databases, checks
 * whether a project's data is present and applies a server project structure. Each helper opens
 * the account's user database through _db and gets one repository per entity type.
 * ProjectDataExists queries folders, documents and issue categories one at a time through
 * WaitUntilFirstPositiveResult and stops at the first hit. UpdateProjectStructure upserts active
 * projects and organizations, and sends inactive, deleted or no-longer-listed projects through
 * text cleanup and CleanDeletedProjects before their rows are removed.
 */
using Diacritics.Extensions;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class ProjectSyncService: IProjectSyncService
    {
        /// <summary>
        /// Removes every row tied to one project from fifteen entity repositories, from folders
        /// through disciplines, then removes the project's plans through DeletePlanOfProjects.
        /// </summary>
        private async Task DeleteProjectStructure(Account account, Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(account);
            var folderRepo = await userDb.GetRepository<Folder>();
            var documentRepo = await userDb.GetRepository<Document>();
            var versionRepo = await userDb.GetRepository<Client.Entities.Version>();
            var tagRepo = await userDb.GetRepository<Tag>();
            var issueRepo = await userDb.GetRepository<Issue>();
            var issueCategoryRepo = await userDb.GetRepository<IssueCategory>();
            var issueTypeRepo = await userDb.GetRepository<IssueType>();
            var issueLocationRepo = await userDb.GetRepository<IssueLocation>();
            var issueCustomFieldRepo = await userDb.GetRepository<IssueCustomField>();
            var issueCustomValueRepo = await userDb.GetRepository<IssueCustomValue>();
            var issuePhotos = await userDb.GetRepository<IssuePhoto>();
            var issueHistoryRepo = await userDb.GetRepository<IssueHistory>();
            var folderLayerRepo = await userDb.GetRepository<FolderLayer>();
            var licensedModulesRepo = await userDb.GetRepository<LicensedModules>();
            var disciplinesRepo = await userDb.GetRepository<Discipline>();

            // The single id is wrapped in an array because DeleteProjectRelatedItems and
            // DeletePlanOfProjects take a collection of project ids.
            var projects = new[] { projectId };
            await folderRepo.DeleteProjectRelatedItems(projects);
            await versionRepo.DeleteProjectRelatedItems(projects);
            await documentRepo.DeleteProjectRelatedItems(projects);
            await tagRepo.DeleteProjectRelatedItems(projects);
            await issueRepo.DeleteProjectRelatedItems(projects);
            await issueCategoryRepo.DeleteProjectRelatedItems(projects);
            await issueTypeRepo.DeleteProjectRelatedItems(projects);
            await issueLocationRepo.DeleteProjectRelatedItems(projects);
            await issueCustomFieldRepo.DeleteProjectRelatedItems(projects);
            await issueCustomValueRepo.DeleteProjectRelatedItems(projects);
            await issuePhotos.DeleteProjectRelatedItems(projects);
            await issueHistoryRepo.DeleteProjectRelatedItems(projects);
            await folderLayerRepo.DeleteProjectRelatedItems(projects);
            await licensedModulesRepo.DeleteProjectRelatedItems(projects);
            await disciplinesRepo.DeleteProjectRelatedItems(projects);
            await DeletePlanOfProjects(userDb, projects);
        }

        /// <summary>
        /// Removes the project's sync record for each of eight sync types; a type with no stored
        /// record is skipped by the overload below.
        /// </summary>
        private async Task DeleteProjectSync(Account account, Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(account);
            var projectSyncRepo = await userDb.GetRepository<ProjectSync>();
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.Document);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.Folder);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.Issue);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.Plan);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.Tag);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.Version);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.SmartPath);
            await DeleteProjectSync(projectSyncRepo, projectId, ProjectSyncType.RadarComparison);
        }

        /// <summary>
        /// Fetches the one ProjectSync matching both project and type and deletes it, returning
        /// without action when none is found.
        /// </summary>
        private async Task DeleteProjectSync(IRepository<ProjectSync> repo, Guid projectId, ProjectSyncType type)
        {
            // Both enum values are compared as their underlying integers.
            var sync = await repo.Get(x => x.ProjectId == projectId && (int)x.ProjectSyncType == (int)type);
            if (sync == null) return;

            await repo.Delete(sync);
        }

        /// <summary>
        /// Unlike DeleteProjectNonDirtyItems, this calls DeleteSyncedItems with no project filter,
        /// so it acts on annotations, annotation groups, favorites, favorite items and layers of
        /// all projects, and then asks the daily report, workflow and smart path services to do the
        /// same for their own data.
        /// </summary>
        private async Task DeleteNonDirtyItems(Account account)
        {
            var userDb = await _db.GetUserDatabase(account);
            var annotationRepo = await userDb.GetRepository<Annotation>();
            await annotationRepo.DeleteSyncedItems();

            var annotationGroupRepo = await userDb.GetRepository<Client.Entities.Annotations.AnnotationGroup>();
            await annotationGroupRepo.DeleteSyncedItems();

            var favoriteRepo = await userDb.GetRepository<Favorite>();
            await favoriteRepo.DeleteSyncedItems();
            
            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();
            await favoriteItemRepo.DeleteSyncedItems();

            var layerRepo = await userDb.GetRepository<Layer>();
            await layerRepo.DeleteSyncedItems();

            await _dailyReportService.DeleteNonDirtyItems();
            await _workflowService.DeleteNonDirtyItems();
            await _smartPathService.DeleteNonDirtyItems();
        }

        /// <summary>
        /// Project-scoped version of DeleteNonDirtyItems for the same five repositories. It also
        /// clears the document layer sync info of the project's documents and does not touch the
        /// three services.
        /// </summary>
        private async Task DeleteProjectNonDirtyItems(Account account, Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(account);
            var annotationRepo = await userDb.GetRepository<Annotation>();
            await annotationRepo.DeleteSyncedItems(projectId);

            var annotationGroupRepo = await userDb.GetRepository<Client.Entities.Annotations.AnnotationGroup>();
            await annotationGroupRepo.DeleteSyncedItems(projectId);

            var favoriteRepo = await userDb.GetRepository<Favorite>();
            await favoriteRepo.DeleteSyncedItems(projectId);

            var favoriteItemRepo = await userDb.GetRepository<FavoriteItem>();
            await favoriteItemRepo.DeleteSyncedItems(projectId);

            var layerRepo = await userDb.GetRepository<Layer>();
            await layerRepo.DeleteSyncedItems(projectId);

            var documentRepo = await userDb.GetRepository<Document>();
            // The project's document ids are collected first because DocumentLayerSyncInfo is
            // matched by DocumentId rather than by project; a project with no documents yields an
            // empty array.
            var projectDocumentIds = (await documentRepo.List(d => d.ProjectId == projectId)).Select(d => d.Id).ToArray();

            var documentLayerSyncInfoRepo = await userDb.GetRepository<DocumentLayerSyncInfo>();
            await documentLayerSyncInfoRepo.DeleteDocumentRelatedItems(projectDocumentIds, s => s.DocumentId);
        }

        /// <summary>
        /// Compacts both the user database and the search database of the account.
        /// </summary>
        private async Task Vacuum(Account account)
        {
            var userDb = await _db.GetUserDatabase(account);
            await userDb.Vacuum();
            var searchDb = await _db.GetSearchDatabase(account);
            await searchDb.Vacuum();
        }

        /// <summary>
        /// Check if the project document exists. If this returns true, it meanse the project has been downloaded
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<bool> ProjectDataExists(Guid projectId, CancellationToken token = default)
        {
            // With no logged-in account this logs a warning and reports false instead of throwing.
            var account = _accountService.Account;
            if (account == null)
            {
                _logger.Warn("User is not logged in.");
                return false;
            }
            var userDb = await _db.GetUserDatabase(account).ConfigureAwait(false);
            return await ProjectDataExists(userDb, projectId, token).ConfigureAwait(false);
        }

        /// <summary>
        /// The project counts as present if any folder, document or issue category row carries its
        /// id.
        /// </summary>
        private async Task<bool> ProjectDataExists(IDatabaseConnection userDb, Guid projectId, CancellationToken token = default)
        {
            var folderRepo = await userDb.GetRepository<Folder>().ConfigureAwait(false);
            var documentRepo = await userDb.GetRepository<Document>().ConfigureAwait(false);
            var issueCategoryRepo = await userDb.GetRepository<IssueCategory>().ConfigureAwait(false);

            var nestedTasksCts = new CancellationTokenSource();
            // Each query is wrapped in a factory, so it starts only when
            // WaitUntilFirstPositiveResult invokes it; once one query finds a row, the factories
            // not yet invoked never run. Each continuation turns a found row into true and is tied
            // to nestedTasksCts.
            var tasks = new List<Func<Task<bool>>>()
            {
                () => folderRepo.Get(x => x.ProjectId == projectId)
                    .ContinueWith(async t => await t != null, nestedTasksCts.Token).Unwrap(),

                () => documentRepo.Get(x => x.ProjectId == projectId)
                    .ContinueWith(async t => await t != null, nestedTasksCts.Token).Unwrap(),

                () => issueCategoryRepo.Get(x => x.ProjectId == projectId)
                    .ContinueWith(async t => await t != null, nestedTasksCts.Token).Unwrap()
            };

            return await WaitUntilFirstPositiveResult(nestedTasksCts, tasks, token);
        }

        /// <summary>
        /// Runs the factories in list order, one at a time. Example: if the folder query finds
        /// nothing, it yields false and is removed; the document query then runs, and if it finds a
        /// row nestedTasksCts is cancelled and true is returned, so the issue category query is
        /// never started.
        /// </summary>
        private async Task<bool> WaitUntilFirstPositiveResult(CancellationTokenSource nestedTasksCts, List<Func<Task<bool>>> tasks, CancellationToken token)
        {
            while (tasks.Any())
            {
                var element = tasks.First();
                var currentTask = element.Invoke();

                try
                {
                    var result = await currentTask.ConfigureAwait(false);

                    if (result)
                    {
                        nestedTasksCts.Cancel();
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A failed query is only logged; the finally block still removes its factory,
                    // so continue moves on to the next one rather than retrying.
                    e.LogException();
                    continue;
                }
                finally
                {
                    // The caller's token is checked after every attempt, including a positive one,
                    // because finally runs before the return completes. A cancelled token
                    // therefore throws OperationCanceledException even when a row was found.
                    token.ThrowIfCancellationRequested();
                    tasks.Remove(element);
                }
            }

            // This covers the case of an empty list, where the loop body never runs, so a
            // cancelled token still throws instead of returning false.
            token.ThrowIfCancellationRequested();
            return false;
        }

        private IList<Tag> GetTagsFromDocuments(IEnumerable<Document> documents)
        {
            // Turns each tag value on each document into a Tag entity that carries the document's
            // project, parent folder and document id. A document with two tags gives two entities;
            // one with no tags gives none.
            return documents.SelectMany(x => x.Tags.Select(tag => new Tag(x.ProjectId, x.ParentFolderId, x.Id, tag))).ToList();
        }

        private IList<Document> UpdateVersionInfoInDocuments(IEnumerable<Document> documents, IEnumerable<Client.Entities.Version> versions)
        {
            // This is an inner join of VersionSetId on version Id, so documents with no matching
            // version are left out of the result, and a document matching two versions appears
            // twice.
            var documentVersions = documents.Join(versions, doc => doc.VersionSetId, ver => ver.Id, (doc, ver) => new { Document = doc, Version = ver });
            return documentVersions.Select(dv =>
            {
                var document = dv.Document;
                var version = dv.Version;
                // The version's date and name are copied onto the joined document, which is then
                // returned.
                document.VersionDate = version.Date;
                document.VersionName = version.Name;
                return document;
            }).ToList();
        }

        private async Task UpdateProjectStructure(Account account, IDatabaseConnection userDb, IDatabaseConnection searchDb, ProjectStructure structure)
        {
            // Projects are applied before organizations.
            await UpdateProjects(account, userDb, searchDb, structure.Projects);

            var organizationRepo = await userDb.GetRepository<Organization>();
            await UpdateOrganizations(organizationRepo, structure.Organizations);
        }

        private async Task UpdateOrganizations(IRepository<Organization> repository, IList<Organization> organizations)
        {
            // Active organizations are upserted and inactive ones are deleted by Id; an
            // organization appears in only one of the two arrays.
            var organizationsToAddOrUpdate = organizations.Where(x => x.IsActive).ToArray();
            var organizationsToRemove = organizations.Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(organizationsToAddOrUpdate);
            await repository.DeleteAll(organizationsToRemove, x => x.Id);
        }

        private async Task UpdateProjects(Account account, IDatabaseConnection userDb, IDatabaseConnection searchDb, IList<Project> projects)
        {
            var repository = await userDb.GetRepository<Project>();

            // The removal list holds the projects the server marks inactive or Deleted, plus any
            // local project whose id is not among the active ones. Example: the server sends A
            // active and B deleted while A, B and C are stored; A is upserted, and B and C are
            // queued for removal.
            var projectsToAddOrUpdate = projects.Where(x => x.IsActive && x.StatusType != ProjectStatusType.Deleted).ToArray();
            var projectsToRemove = projects.Where(x => !x.IsActive || x.StatusType == ProjectStatusType.Deleted).ToList();
            var knownProjectId = projectsToAddOrUpdate.Select(serverProject => serverProject.Id).ToList();
            // The local list is read before the upsert, so it reflects the rows stored before this
            // update; the two sets are merged through AddDistinctRange.
            projectsToRemove.AddDistinctRange(await repository.List(p => !knownProjectId.Contains(p.Id)));

            if (projectsToRemove.Any())
            {
                // Sheet text is cleaned up while the project rows still exist. The call is wrapped
                // by the Safe extension with a message describing the failure.
                await _textService.CleanUpSheetText(account, projectsToRemove.ToArray()).Safe(message: "Unable to cleanup sheet text");
            }

            await repository.InsertOrUpdateAll(projectsToAddOrUpdate);
            await DeleteProjects(account, userDb, searchDb, projectsToRemove);
        }

        private async Task DeleteProjects(Account account, IDatabaseConnection userDb, IDatabaseConnection searchDb, List<Project> projectsToRemove)
        {
            // An empty list is a no-op.
            if (projectsToRemove.None()) return;

            var projectIds = projectsToRemove.Select(p => p.Id).ToArray();
            // Deleted-project cleanup runs through Safe before the Project rows themselves are
            // deleted by Id.
            await CleanDeletedProjects(account, userDb, searchDb, projectIds).Safe();

            var repository = await userDb.GetRepository<Project>();
            await repository.DeleteAll(projectsToRemove, x => x.Id);
        }
    }
}
