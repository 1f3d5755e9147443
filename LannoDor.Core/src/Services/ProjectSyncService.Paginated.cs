/*
 * Pulls one project's data from the server into the user's local database in a fixed order:
 * folders, versions, documents and disciplines, then the issue configuration tables and issues,
 * then plan data. Every entity type goes through the shared generic SyncProjectData. Each call
 * passes a page fetcher, an optional accessor for the stored sync record, an optional hook for
 * added and deleted entities, a progress formatter, and a full-sync flag with a clearing delegate.
 * Document changes are collected in two lists and applied only after issues are refreshed, and the
 * project-level row version is written last.
 */
using MvvmCross;
using MvvmCross.Localization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.Sync;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Logging;
using System.Diagnostics;

namespace LannoDor.Core.Services
{
    public partial class ProjectSyncService : IProjectSyncService
    {
        /// <summary>
        /// When metadata is null, no entity is fetched: only the running text sync is cancelled,
        /// the database opened and the sync records loaded, and the elapsed time is still logged.
        /// Any exception is logged and rethrown to the caller.
        /// </summary>
        public async Task SyncProject(Account account, Guid projectId, SyncMetadata metadata,
            byte[] startRowVersion, Func<Guid, int, int, SyncEntity, Task>? progressCallback)
        {
            // Timing covers the whole call, failures included, because the stopwatch is stopped
            // and reported in the finally block.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            ProjectSyncReference projectSync = null;
            try
            {
                // The text service's running sync task is cancelled before any project table is
                // rewritten.
                _textService.CancelRunningSyncTask(false);
                // The database is opened for the service's current account, not for the account
                // argument.
                var db = await _db.GetUserDatabase(_accountService.Account);

                // Holds the per-entity sync records (folders, documents, disciplines, issues,
                // project) whose RowVersion decides below whether each entity type is forced into
                // a full sync; the lambdas read it after this assignment.
                projectSync = await GetProjectSyncs(account, projectId);

                if (metadata != null)
                {
                    // Filled only by the document hook and handed to UpdateDocumentFromSync once
                    // issues have been refreshed, so deletions are deferred rather than applied
                    // during the document pass.
                    List<Document> documentsToRemove = new List<Document>();
                    List<Document> documentsAdded = new List<Document>();
                    // We need to ensure that we know that we actually managed to sync successfully
                    // because we are clearing many actions if we do get errors.
                    bool successfullSync = true;
                    try
                    {
                        // Folders have a special case because they form a tree structure
                        // so we need to ensure that the tree does not have any hole
                        await SyncProjectData<Folder, EntitySync<Folder>>(
                            db,
                            projectId,
                            startRowVersion,
                            metadata,
                            "FolderDTO",
                            (id, start, next, end) => _client.GetProjectFolders(id, start, next, end),
                            () => projectSync.FoldersSync,
                            async (addedEntities, deletedEntities) =>
                            {
                                // Receives the folders SyncProjectData reports as added and
                                // deleted, and prepares the added ones against the folder
                                // repository.
                                var folderRepo = await db.GetRepository<Folder>();
                                await PrepareFoldersForUpdate(folderRepo, addedEntities)
                                    .Safe();
                                // Cleanup runs only when something was deleted, so a pass that
                                // only adds folders skips both the sheet text and callout work.
                                if (deletedEntities.Any())
                                {
                                    await _textService.CleanUpSheetText(account, deletedEntities)
                                        .Safe("Unable to cleanup sheet text");
                                    // The callout cleanup gets an empty first list and the deleted
                                    // folder ids converted to nullable Guids.
                                    await CleanUpCallouts(_accountService.Account, new List<Guid>(),
                                        deletedEntities.Select(e => e.Id).Cast<Guid?>().ToList(), new());
                                }
                            },
                            async (count, total) =>
                            {
                                if (progressCallback != null)
                                    await progressCallback(projectId, count, total, SyncEntity.Folder);
                                // The returned text fills the localized template's placeholders
                                // with count and total; the numeric callback, if any, gets the
                                // same values first.
                                return LocalizeSyncStatus("syncstatus_folders", count, total);
                            },
                            forceManualFullSync: projectSync.FoldersSync.RowVersion == null,
                            forceManualClear: async (repo) =>
                            {
                                await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                            }
                        );

                        // Versions pass no sync record accessor and no hook, so only the generic
                        // handling applies; their full-sync flag is taken from the document sync
                        // record's row version.
                        await SyncProjectData<Client.Entities.Version, EntitySync<Client.Entities.Version>>(
                            db,
                            projectId,
                            startRowVersion,
                            metadata,
                            "VersionDTO",
                            (id, start, next, end) => _client.GetProjectVersions(id, start, next, end),
                            null,
                            null,
                            async (count, total) =>
                            {
                                if (progressCallback != null)
                                    await progressCallback(projectId, count, total, SyncEntity.Version);
                                return LocalizeSyncStatus("syncstatus_versions", count, total);
                            },
                            forceManualFullSync: projectSync.DocumentsSync.RowVersion == null,
                            forceManualClear: async (repo) =>
                            {
                                await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                            }
                        );

                        // Documents are a special case because some metadata might be updated directly by the plugin
                        // So we need to make sure that we don't overwrite their changes
                        await SyncProjectData<Document, EntitySync<Document>>(
                            db,
                            projectId,
                            startRowVersion,
                            metadata,
                            "DocumentDTO",
                            (id, start, next, end) => _client.GetProjectDocuments(id, start, next, end),
                            () => projectSync.DocumentsSync,
                            async (newEntities, deletedEntities) =>
                            {
                                // Tags are inserted from the incoming documents before those
                                // documents are prepared for add or update.
                                var tagRepo = await db.GetRepository<Tag>();
                                var documentRepo = await db.GetRepository<Document>();
                                await InsertTags(tagRepo, newEntities);
                                await PrepareDocumentsForAddOrUpdate(documentRepo, newEntities)
                                    .Safe();

                                if (deletedEntities.Any())
                                {
                                    // Deleted documents are only recorded here; their removal
                                    // happens later in UpdateDocumentFromSync, while their sheet
                                    // text is cleaned up right away.
                                    documentsToRemove.AddRange(deletedEntities);
                                    await _textService.CleanUpSheetText(account, deletedEntities)
                                        .Safe("Unable to cleanup sheet text");
                                }

                                // The list gathers documents from every call of this hook, so it
                                // can hold entries from several batches.
                                if (newEntities.Any())
                                {
                                    // We are collecting documents to be added or updated
                                    // to find their changes later on (after issues are added)
                                    documentsAdded.AddRange(newEntities);
                                }
                            },
                            async (count, total) =>
                            {
                                if (progressCallback != null)
                                    await progressCallback(projectId, count, total, SyncEntity.Document);
                                return LocalizeSyncStatus("syncstatus_documents", count, total);
                            },
                            forceManualFullSync: projectSync.DocumentsSync.RowVersion == null,
                            forceManualClear: async (repo) =>
                            {
                                await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                            }
                        );

                        // Disciplines keep their own sync record but no hook.
                        await SyncProjectData<Discipline, EntitySync<Discipline>>(
                            db,
                            projectId,
                            startRowVersion,
                            metadata,
                            "DisciplineDTO",
                            (id, start, next, end) => _client.GetProjectDisciplines(projectId, start, next, end),
                            () => projectSync.DisciplineSync,
                            null,
                            async (count, total) =>
                            {
                                if (progressCallback != null)
                                    await progressCallback(projectId, count, total, SyncEntity.Discipline);
                                // No status text is produced for disciplines, though the numeric
                                // callback is still reported.
                                return string.Empty;
                            },
                            forceManualFullSync: projectSync.DisciplineSync.RowVersion == null,
                            forceManualClear: async (repo) =>
                            {
                                await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                            }
                        );

                        // Issue tables and then plan data are synced after all project structure
                        // entities, each awaited in turn.
                        await SyncIssues(projectSync, projectId, db, startRowVersion,
                            metadata, progressCallback);
                        await SyncPlan(projectSync, projectId, db, startRowVersion,
                            metadata, progressCallback);
                    }
                    catch (Exception e)
                    {
                        // The flag is cleared before the rethrow; the exception then reaches the
                        // outer catch and is logged there a second time.
                        successfullSync = false;
                        _logger.Error($"Sync of Project {projectId} failed. {e}", e);
                        throw;
                    }

                    // The null-conditional skips the text update when no loading overlay is
                    // available.
                    _loadingOverlay.Value?.UpdateText(Localize("syncstatus_finalizing"));
                    // Issues are refreshed before the collected documents are processed, matching
                    // the order the document hook's comment describes.
                    await RefreshIssues(projectId, metadata);

                    await UpdateDocumentFromSync(account, projectId,
                        db, metadata, documentsAdded, documentsToRemove);

                    if (successfullSync)
                    {
                        // The project-level sync record in this database takes the metadata's end
                        // row version only after every entity step and the document update have
                        // completed.
                        await SetProjectListSyncRowVersion(metadata.EndRowVersion, db, projectSync.ProjectSync);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from setup, the entity steps or the finishing calls all end here and are
                // rethrown unchanged.
                _logger.Error($"Sync of Project {projectId} failed. {e}", e);
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so every call logs its duration.
                sw.Stop();
                _logger.Info($"Sync of Project {projectId} took {sw.Elapsed}");
            }
        }

        /// <summary>
        /// Deletes in a fixed order, each step awaited before the next: non-dirty items, then
        /// project structure, then the project's sync records. An exception in one step stops the
        /// later ones.
        /// </summary>
        public async Task CleanupForFullSync(Account account, Guid projectId)
        {
            await DeleteProjectNonDirtyItems(account, projectId);
            await DeleteProjectStructure(account, projectId);
            await DeleteProjectSync(account, projectId);
        }

        /// <summary>
        /// The localized template is the format string; for example a template of "{0}/{1}" with
        /// count 3 and total 10 gives "3/10".
        /// </summary>
        public string LocalizeSyncStatus(string key, int count, int total)
        {
            return string.Format(Localize(key), count, total);
        }

        private string Localize(string key)
        {
            // The language binder is resolved from the MvvmCross container on every call rather
            // than being held by the service.
            return Mvx.IoCProvider.Resolve<IMvxLanguageBinder>().GetText(key);
        }

        /// <summary>
        /// Syncs seven tables in order: categories, types, locations, priorities, custom fields,
        /// custom values and then issues. All use the issue sync record's row version for the
        /// full-sync flag, but only the issue step passes that record as its accessor. None passes
        /// a hook.
        /// </summary>
        private async Task SyncIssues(ProjectSyncReference syncReference, Guid projectId, IDatabaseConnection db,
            byte[] startRowVersion, SyncMetadata result, Func<Guid, int, int, SyncEntity, Task>? progressCallback = null)
        {
            await SyncProjectData<IssueCategory, EntitySync<IssueCategory>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssueCategoryDTO",
                (id, start, next, end) => _client.GetProjectIssueCategories(id, start, next, end),
                null,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.IssueCategory);
                    // The status text uses a fixed step number out of six instead of the real
                    // counts; the callback still gets count and total.
                    return LocalizeSyncStatus("syncstatus_issueconfigs", 1, 6);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );

            await SyncProjectData<IssueType, EntitySync<IssueType>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssueTypeDTO",
                (id, start, next, end) => _client.GetProjectIssueTypes(id, start, next, end),
                null,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.IssueType);
                    // Step 2 of 6 in the status text, independent of how many types arrive.
                    return LocalizeSyncStatus("syncstatus_types", 2, 6);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );

            await SyncProjectData<IssueLocation, EntitySync<IssueLocation>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssueLocationDTO",
                (id, start, next, end) => _client.GetProjectIssueLocations(id, start, next, end),
                null,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.IssueLocation);
                    // Step 3 of 6 in the status text.
                    return LocalizeSyncStatus("syncstatus_locations", 3, 6);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );

            await SyncProjectData<IssuePriority, EntitySync<IssuePriority>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssuePriorityDTO",
                (id, start, next, end) => _client.GetProjectIssuePriorities(id, start, next, end),
                null,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.IssuePriority);
                    // Step 4 of 6 in the status text.
                    return LocalizeSyncStatus("syncstatus_locations", 4, 6);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );

            await SyncProjectData<IssueCustomField, EntitySync<IssueCustomField>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssueCustomFieldDTO",
                (id, start, next, end) => _client.GetProjectIssueCustomFields(id, start, next, end),
                null,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.IssueCustomFields);
                    // Step 5 of 6 in the status text.
                    return LocalizeSyncStatus("syncstatus_customfields", 5, 6);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );

            await SyncProjectData<IssueCustomValue, EntitySync<IssueCustomValue>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssueCustomValueDTO",
                (id, start, next, end) => _client.GetProjectIssueCustomValues(id, start, next, end),
                null,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.IssueCustomValues);
                    // Step 6 of 6, the last configuration table before issues themselves.
                    return LocalizeSyncStatus("syncstatus_customvalues", 6, 6);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );

            // Issues come after every configuration table they can refer to, and their status text
            // shows the real count and total rather than a step number.
            await SyncProjectData<Issue, EntitySync<Issue>>(
                db,
                projectId,
                startRowVersion,
                result,
                "IssueProjectionDTO",
                (id, start, next, end) => _client.GetProjectIssues(id, start, next, end),
                () => syncReference.IssuesSync,
                null,
                async (count, total) =>
                {
                    if (progressCallback != null)
                        await progressCallback(projectId, count, total, SyncEntity.Issue);
                    return LocalizeSyncStatus("syncstatus_issues", count, total);
                },
                forceManualFullSync: syncReference.IssuesSync.RowVersion == null,
                forceManualClear: async (repo) =>
                {
                    await repo.DeleteProjectRelatedItems(new Guid[] { projectId });
                }
            );
        }
    }
}
