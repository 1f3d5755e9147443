/*
 * Pulls a project's issue data from the service client into the current account's user database.
 * SyncDownInternal finds the project's issue sync record and requests everything changed since its
 * ModifiedSince mark. It passes the payload to CreateOrUpdateIssueStructure. With no mark yet,
 * CreateIssueStructure clears each of the six issue tables for the project and reinserts the
 * received lists. With a mark, UpdateIssueStructure upserts active rows and deletes inactive ones
 * for each entity type. The mark moves to the server's request date only after the database writes
 * finish.
 */
using System.Diagnostics.CodeAnalysis;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        /// <summary>
        ///     Synchronizes the issue data of a given project.
        /// </summary>
        /// <param name="projectId">The ID of the project for which the issue data will be synchronized.</param>
        /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
        private async Task SyncDownInternal(Guid projectId)
        {
            var userDb = await _db.GetUserDatabase(_accountService.Account, true);
            var projectSyncRepo = await userDb.GetRepository<ProjectSync>();

            var issueProjectSync =
                await projectSyncRepo.Get(x => x.ProjectId == projectId && x.ProjectSyncType == ProjectSyncType.Issues);

            // Without an issue sync record there is no ModifiedSince mark to send, so nothing is
            // requested or written.
            if (issueProjectSync == null)
            {
                return;
            }

            // ModifiedSince is passed as stored. When it is null, the result is handled below as a
            // full set rather than a delta.
            var response = await _serviceClient.GetIssuesStructure(projectId, issueProjectSync.ModifiedSince);

            if (!response.IsSuccessful)
            {
                // The mark is left unchanged on failure, so the next call asks for the same range
                // again.
                _logger.Log(LogLevel.Warn, response.Exception,
                    "Unable to sync issues structure. Response status: {0}. Response message: {1}.",
                    response.StatusCode, response.ErrorMessage ?? "None");
                return;
            }

            var issueStructure = response.Payload;

            // HasValue picks the mode. A null mark (first sync) replaces the project's tables, and
            // any stored mark applies the payload as a delta.
            await CreateOrUpdateIssueStructure(userDb, projectId, issueStructure.Issues, issueStructure.IssueCategories,
                issueStructure.IssueTypes, issueStructure.IssueLocations, issueStructure.IssueCustomFields,
                issueStructure.IssueCustomValues, issueProjectSync.ModifiedSince.HasValue);

            // The server's RequestDate is used rather than the local clock. Because this runs
            // after the writes, an exception in them leaves the old mark in place and the data is
            // fetched again next time.
            issueProjectSync.ModifiedSince = response.Payload.RequestDate;
            await projectSyncRepo.Update(issueProjectSync);
        }

        private async Task CreateIssueStructure(IDatabaseConnection userDb, Guid projectId, IList<Issue> issues,
            IList<IssueCategory> issueCategories, IList<IssueType> issueTypes, IList<IssueLocation> issueLocations,
            IList<IssueCustomField> issueCustomFields, IList<IssueCustomValue> issueCustomValues)
        {
            // Any non-empty list decides whether to replace. If all lists are empty, the stored
            // data is kept. issues is not passed through Safe, so a null issues list throws here.
            var hasChangedElements = issues.Any() || issueCategories.Safe().Any() || issueTypes.Safe().Any() ||
                                     issueLocations.Safe().Any() || issueCustomFields.Safe().Any() ||
                                     issueCustomValues.Safe().Any();

            // Returning here also skips RefreshIssuesIfNeeded, so an empty payload causes no
            // refresh.
            if (!hasChangedElements)
            {
                return;
            }

            var issueRepo = await userDb.GetRepository<Issue>();
            // Each table is cleared for this project before inserting. Rows missing from the
            // payload are dropped. For example, stored issues A, B, C and a payload of A, D leave
            // only A and D.
            await issueRepo.DeleteAll(projectId, nameof(Issue.ProjectId));
            await issueRepo.InsertAll(issues);

            var issueCategoryRepo = await userDb.GetRepository<IssueCategory>();
            await issueCategoryRepo.DeleteAll(projectId, nameof(IssueCategory.ProjectId));
            await issueCategoryRepo.InsertAll(issueCategories);

            var issueTypeRepo = await userDb.GetRepository<IssueType>();
            await issueTypeRepo.DeleteAll(projectId, nameof(IssueType.ProjectId));
            await issueTypeRepo.InsertAll(issueTypes);

            var issueLocationRepo = await userDb.GetRepository<IssueLocation>();
            await issueLocationRepo.DeleteAll(projectId, nameof(IssueLocation.ProjectId));
            await issueLocationRepo.InsertAll(issueLocations);

            var issueCustomFieldRepo = await userDb.GetRepository<IssueCustomField>();
            await issueCustomFieldRepo.DeleteAll(projectId, nameof(IssueCustomField.ProjectId));
            await issueCustomFieldRepo.InsertAll(issueCustomFields);

            var issueCustomValueRepo = await userDb.GetRepository<IssueCustomValue>();
            await issueCustomValueRepo.DeleteAll(projectId, nameof(IssueCustomValue.ProjectId));
            await issueCustomValueRepo.InsertAll(issueCustomValues);

            // Runs once, after all six tables hold the new data.
            await RefreshIssuesIfNeeded(issues, issueCategories, issueTypes, issueLocations, issueCustomFields,
                issueCustomValues);
        }

        /// <summary>
        /// No projectId is needed here, since delta rows are matched by Id rather than scoped by
        /// project.
        /// </summary>
        private async Task UpdateIssueStructure(IDatabaseConnection userDb, IList<Issue> issues,
            IList<IssueCategory> issueCategories, IList<IssueType> issueTypes, IList<IssueLocation> issueLocations,
            IList<IssueCustomField> issueCustomFields, IList<IssueCustomValue> issueCustomValues)
        {
            var hasChangedElements = issues.Any() || issueCategories.Safe().Any() || issueTypes.Safe().Any() ||
                                     issueLocations.Safe().Any() || issueCustomFields.Safe().Any() ||
                                     issueCustomValues.Safe().Any();

            // As in the full replace, an all-empty delta returns before any repository is opened
            // and skips the refresh.
            if (!hasChangedElements)
            {
                return;
            }

            var issueRepo = await userDb.GetRepository<Issue>();
            // Each entity type is applied in turn with the same upsert-then-delete pattern, always
            // in the order issues, categories, types, locations, custom fields, custom values.
            await UpdateIssues(issueRepo, issues);

            var issueCategoryRepo = await userDb.GetRepository<IssueCategory>();
            await UpdateIssueCategories(issueCategoryRepo, issueCategories);

            var issueTypeRepo = await userDb.GetRepository<IssueType>();
            await UpdateIssueTypes(issueTypeRepo, issueTypes);

            var issueLocationRepo = await userDb.GetRepository<IssueLocation>();
            await UpdateIssueLocations(issueLocationRepo, issueLocations);

            var issueCustomFieldRepo = await userDb.GetRepository<IssueCustomField>();
            await UpdateIssueCustomFields(issueCustomFieldRepo, issueCustomFields);

            var issueCustomValueRepo = await userDb.GetRepository<IssueCustomValue>();
            await UpdateIssueCustomValues(issueCustomValueRepo, issueCustomValues);

            await RefreshIssuesIfNeeded(issues, issueCategories, issueTypes, issueLocations, issueCustomFields,
                issueCustomValues);
        }

        public async Task CreateOrUpdateIssueStructure(IDatabaseConnection userDb, Guid projectId,
            IList<Issue> issues, IList<IssueCategory> issueCategories, IList<IssueType> issueTypes,
            IList<IssueLocation> issueLocations, IList<IssueCustomField> issueCustomFields,
            IList<IssueCustomValue> issueCustomValues, bool isDelta)
        {
            // isDelta comes from whether a sync mark already existed. It decides between merging
            // by Id and wiping and reinserting everything scoped to projectId.
            if (isDelta)
            {
                await UpdateIssueStructure(userDb, issues, issueCategories, issueTypes, issueLocations,
                    issueCustomFields, issueCustomValues);
            }
            else
            {
                await CreateIssueStructure(userDb, projectId, issues, issueCategories, issueTypes, issueLocations,
                    issueCustomFields, issueCustomValues);
            }
        }

        private async Task UpdateIssues(IRepository<Issue> repository, IList<Issue> issues)
        {
            // The server flags removed records with IsActive false instead of omitting them. For
            // example, a delta with issue A active and issue B inactive upserts A and deletes B.
            var issuesToAddOrUpdate = issues.Where(x => x.IsActive).ToArray();
            var issuesToRemove = issues.Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(issuesToAddOrUpdate);
            // Inactive records are matched for deletion by their Id, so a record never stored
            // locally simply has nothing to remove.
            await repository.DeleteAll(issuesToRemove, x => x.Id);
        }

        private async Task UpdateIssueCategories(IRepository<IssueCategory> repository, IList<IssueCategory> issueCategories)
        {
            // Safe lets a null list act as empty, giving two empty arrays for the calls below.
            var issueCategoriesToAddOrUpdate = issueCategories.Safe().Where(x => x.IsActive).ToArray();
            var issueCategoriesToRemove = issueCategories.Safe().Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(issueCategoriesToAddOrUpdate);
            await repository.DeleteAll(issueCategoriesToRemove, x => x.Id);
        }

        private async Task UpdateIssueTypes(IRepository<IssueType> repository, IList<IssueType> issueTypes)
        {
            // Same active/inactive split as for issues: active types are inserted or overwritten,
            // inactive ones are removed by Id.
            var issueTypesToAddOrUpdate = issueTypes.Safe().Where(x => x.IsActive).ToArray();
            var issueTypesToRemove = issueTypes.Safe().Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(issueTypesToAddOrUpdate);
            await repository.DeleteAll(issueTypesToRemove, x => x.Id);
        }

        private async Task UpdateIssueLocations(IRepository<IssueLocation> repository, IList<IssueLocation> issuelocations)
        {
            // A null locations list yields empty arrays here rather than an exception.
            var issueLocationsToAddOrUpdate = issuelocations.Safe().Where(x => x.IsActive).ToArray();
            var issueLocationsToRemove = issuelocations.Safe().Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(issueLocationsToAddOrUpdate);
            await repository.DeleteAll(issueLocationsToRemove, x => x.Id);
        }

        private async Task UpdateIssueCustomFields(IRepository<IssueCustomField> repository, IList<IssueCustomField> issueCustomFields)
        {
            // Custom fields follow the same rule. IsActive alone decides whether a received field
            // is kept or deleted.
            var issueCustomFieldsToAddOrUpdate = issueCustomFields.Safe().Where(x => x.IsActive).ToArray();
            var issueCustomFieldsToRemove = issueCustomFields.Safe().Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(issueCustomFieldsToAddOrUpdate);
            await repository.DeleteAll(issueCustomFieldsToRemove, x => x.Id);
        }

        private async Task UpdateIssueCustomValues(IRepository<IssueCustomValue> repository, IList<IssueCustomValue> issueCustomValues)
        {
            // Custom values are split the same way. They are written last, after the custom fields
            // above.
            var issueCustomValuesToAddOrUpdate = issueCustomValues.Safe().Where(x => x.IsActive).ToArray();
            var issueCustomValuesToRemove = issueCustomValues.Safe().Where(x => !x.IsActive).ToArray();

            await repository.InsertOrUpdateAll(issueCustomValuesToAddOrUpdate);
            await repository.DeleteAll(issueCustomValuesToRemove, x => x.Id);
        }
    }
}
