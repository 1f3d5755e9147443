/*
 * Keeps per-account drafts of custom forms in the user database and keeps their files in step
 * through the forms SDK service. GetDrafts narrows the organization's stored drafts to the forms
 * assigned to a project. SaveDraft runs StoreDraft on a worker thread; StoreDraft validates the
 * saved payload, reuses the id of the draft it was opened from, and then deletes files the new
 * content no longer lists. DeleteDraft and DeleteDraftsOfFormsNotInCatalog delete rows first and
 * then their files through DeleteDraftFiles. The entry points read the current account and return
 * early when none is signed in.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Models;
using LannoDor.Core.Services.CustomForms;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class CustomFormService : ICustomFormService
    {
        /// <summary>
        /// Drafts of the project's forms, most recently saved first.
        /// </summary>
        public async Task<IReadOnlyList<CustomFormDraft>> GetDrafts(Guid organizationId, Guid projectId)
        {
            // Without a signed-in account there is no user database to read, so the result is an
            // empty list.
            var account = _accountService.Account;
            if (account == null)
                return [];

            // Drafts store only a form id, so project membership comes from GetProjectForms; a
            // project with no assigned forms in the catalog returns before the draft table is
            // opened.
            var projectForms = await GetProjectForms(organizationId, projectId);
            var projectFormIds = new HashSet<long>(projectForms.Select(f => f.Id));
            if (projectFormIds.Count == 0)
                return [];

            var repo = await GetDraftRepository(account);
            // The query filters only by organization; the project filter and the newest-first
            // DateSaved ordering run in memory.
            var drafts = await repo.List(d => d.OrganizationId == organizationId);
            return drafts
                .Where(d => projectFormIds.Contains(d.FormId))
                .OrderByDescending(d => d.DateSaved)
                .ToList();
        }

        /// <summary>
        /// Stores a draft received from the form, replacing the draft it was opened from.
        /// </summary>
        public Task<bool> SaveDraft(Guid organizationId, long formId, string formName, CustomFormShowResult result, string draftId) =>
            Task.Run(() => StoreDraft(organizationId, formId, formName, result, draftId));

        async Task<bool> StoreDraft(Guid organizationId, long formId, string formName, CustomFormShowResult result, string draftId)
        {
            try
            {
                // Content exists only when the form reported Saved and the reader could read the
                // payload. A null result, any other outcome or an unreadable payload all end here
                // with false.
                var content = result?.Outcome == CustomFormShowOutcome.Saved ? CustomFormDraftReader.Read(result.Payload) : null;
                if (content == null)
                {
                    _logger.Warn($"Custom form draft for form {formId} was not accepted");
                    return false;
                }

                // Content naming a different form than the one shown is rejected, so a draft is
                // never filed under the wrong form.
                if (content.FormId != formId)
                {
                    _logger.Warn($"Custom form draft names form {content.FormId} but form {formId} was shown");
                    return false;
                }

                var account = _accountService.Account;
                if (account == null)
                    return false;

                var repo = await GetDraftRepository(account);
                // A null or empty draftId starts a new draft. Otherwise the stored draft is looked
                // up so its Id is reused and the save overwrites that row; an id that is not found
                // also gets a fresh Id.
                var existing = string.IsNullOrEmpty(draftId)
                    ? null
                    : await repo.Find(draftId);

                // A fresh Id is a Guid in "N" format, 32 hex digits with no dashes. DateSaved in
                // UTC is what GetDrafts sorts on.
                await repo.InsertOrUpdate(new CustomFormDraft
                {
                    Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
                    OrganizationId = organizationId,
                    FormId = formId,
                    FormName = formName,
                    Content = content.Json,
                    DateSaved = DateTime.UtcNow,
                });

                // Files detached from the draft; the new draft no longer uses them.
                if (existing != null)
                {
                    // Only paths referenced by the old content but missing from the new content
                    // are removed, with wholeDraft false because the draft itself still exists.
                    var obsolete = CustomFormDraftReader.FilesNoLongerUsed(existing.Content, content.FilePaths);
                    await DeleteDraftFiles(obsolete, false);
                }
            }
            catch (Exception e)
            {
                // Any failure returns false, and the message carries only the exception type name.
                _logger.Error($"Could not save a custom form draft for form {formId}: {e.GetType().Name}");
                return false;
            }

            return true;
        }

        public async Task DeleteDraft(string draftId)
        {
            var account = _accountService.Account;
            // Deleting with no account, no id or an id that is no longer stored does nothing.
            if (account == null || string.IsNullOrEmpty(draftId))
                return;

            var repo = await GetDraftRepository(account);
            var draft = await repo.Find(draftId);
            if (draft == null)
                return;

            // The row goes first, then every file its content references, with wholeDraft true.
            await repo.Delete(draft);
            await DeleteDraftFiles(CustomFormDraftReader.ExtractFilePaths(draft.Content), true);
        }

        /// <summary>
        /// Drops drafts of forms that are no longer in the catalog – their referenced files would
        /// otherwise live on needlessly, just like a form's own definition is dropped when it leaves the catalog.
        /// </summary>
        async Task DeleteDraftsOfFormsNotInCatalog(Guid organizationId, IReadOnlyCollection<long> catalogFormIds)
        {
            var account = _accountService.Account;
            if (account == null)
                return;

            try
            {
                var repo = await GetDraftRepository(account);
                var drafts = await repo.List(d => d.OrganizationId == organizationId);
                // A draft is dropped when its FormId is missing from catalogFormIds. The first
                // failure ends the loop, but it is only logged, so the caller's sync carries on.
                foreach (var draft in drafts.Where(d => !catalogFormIds.Contains(d.FormId)))
                {
                    await repo.Delete(draft);
                    await DeleteDraftFiles(CustomFormDraftReader.ExtractFilePaths(draft.Content), true);
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"Could not delete the drafts of removed custom forms: {e.GetType().Name}");
            }
        }

        /// <summary>
        /// An empty list completes at once without calling the SDK service; otherwise a failed
        /// delete is logged as a warning rather than thrown.
        /// </summary>
        Task DeleteDraftFiles(IReadOnlyList<string> filePaths, bool wholeDraft) =>
            filePaths.Count == 0
                ? Task.CompletedTask
                : _customFormsService.DeleteDraftFiles(filePaths, wholeDraft).Safe(null, e => _logger.Warn($"Could not delete the files of a custom form draft: {e.GetType().Name}"));

        async Task<IRepository<CustomFormDraft>> GetDraftRepository(Account account)
        {
            // autoCreate: true creates the user database on first use, so the draft table is
            // available before any sync has run.
            var db = await _databaseService.GetUserDatabase(account, autoCreate: true);
            return await db.GetRepository<CustomFormDraft>();
        }
    }
}
