/*
 * Keeps per-account modified-since values in the common database's Setting repository, and
 * refreshes a project's issues when a sync reported issue-related changes. RefreshSyncTimes takes
 * them from a sync payload and writes all five at once. GetModifiedSinceFromSettings reads one
 * back by key, and DeleteModifiedSinceValues removes all of them. Writing, reading and deleting
 * all build keys from the same five helpers, so a key's format must stay the same in all three.
 */
using System.Diagnostics;

using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Core.Interfaces;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.Services;

public partial class ProjectSyncService : IProjectSyncService
{
    public async Task RefreshIssues(Guid projectId, SyncMetadata result)
    {
        // The refresh runs only when at least one of the six issue entity names has a count above
        // zero. A missing entry gives null, and null > 0 is false, so an absent entity counts as
        // unchanged. For example, IssueTypeDTO with count 3 alone is enough.
        if ((result.Entities.FirstOrDefault(e => e.Name == "IssueDTO")?.Count > 0)
            || (result.Entities.FirstOrDefault(e => e.Name == "IssueCategoryDTO")?.Count > 0)
            || (result.Entities.FirstOrDefault(e => e.Name == "IssueTypeDTO")?.Count > 0)
            || (result.Entities.FirstOrDefault(e => e.Name == "IssueLocationDTO")?.Count > 0)
            || (result.Entities.FirstOrDefault(e => e.Name == "IssueCustomFieldDTO")?.Count > 0)
            || (result.Entities.FirstOrDefault(e => e.Name == "IssueCustomValueDTO")?.Count > 0))
        {
            var sw = new Stopwatch();

            sw.Start();

            _logger.Info("Start of IssueTrackingService.RefreshIssues");

            // Only this project's ID is passed, so issues of other projects are not refreshed
            // here.
            await _issueTrackingService.RefreshIssues(new[] { projectId });

            sw.Stop();

            _logger.Info($"IssueTrackingService.RefreshIssues too {sw.Elapsed}");
        }
    }

    public async Task RefreshSyncTimes(ProjectStructure payload, Guid accountId)
    {
        var commonDb = await _db.GetCommonDatabase();
        var settingRepo = await commonDb.GetRepository<Setting>();

        var settings = new List<Setting>()
        {
            new()
            {
                // Documents and layers store the payload's request dates. Projects and folders
                // store the newest LastModified among the returned items, and issues store
                // IssuesRequestDate. An empty Projects or Folders list, or a null
                // IssuesRequestDate, leaves Value null. The "O" round-trip format matches the
                // RoundtripKind parsing in GetModifiedSinceFromSettings.
                Key = GetModifiedSinceKeyForDocuments(accountId),
                Value = payload.RequestDate.ToString("O")
            },
            new()
            {
                Key = GetModifiedSinceKeyForProjects(accountId),
                Value = payload.Projects.OrderByDescending(x => x.LastModified).FirstOrDefault()?.LastModified.ToString("O")
            },
            new()
            {
                Key = GetModifiedSinceKeyForFolders(accountId),
                Value = payload.Folders.OrderByDescending(x => x.LastModified).FirstOrDefault()?.LastModified.ToString("O")
            },
            new()
            {
                Key = GetModifiedSinceKeyForLayers(accountId),
                Value = payload.LayersRequestDate.ToString("O")
            },
            new()
            {
                Key = GetModifiedSinceKeyForIssues(accountId),
                Value = payload.IssuesRequestDate?.ToString("O")
            }
        };

        // All five settings go to the repository in one InsertOrUpdateAll call instead of one
        // write per key.
        await settingRepo.InsertOrUpdateAll(settings);
    }

    private static string GetModifiedSinceKeyForDocuments(Guid accountId) => $"ModifiedSince_Documents_{accountId}";

    private static string GetModifiedSinceKeyForProjects(Guid accountId) => $"ModifiedSince_Projects_{accountId}";

    private static string GetModifiedSinceKeyForFolders(Guid accountId) => $"ModifiedSince_Folders_{accountId}";

    private static string GetModifiedSinceKeyForLayers(Guid accountId) => $"ModifiedSince_Layers_{accountId}";

    private static string GetModifiedSinceKeyForIssues(Guid accountId) => $"ModifiedSince_Issues_{accountId}";

    /// <summary>
    /// Removes the account's five modified-since values, so the next sync fetches everything.
    /// </summary>
    private async Task DeleteModifiedSinceValues(Guid accountId)
    {
        var commonDb = await _db.GetCommonDatabase();
        var settingRepo = await commonDb.GetRepository<Setting>();
        foreach (var key in GetModifiedSinceKeys(accountId))
        {
            // Each key is deleted in turn, and each delete is awaited before the next one starts.
            await settingRepo.DeleteByKey(key);
        }
    }

    /// <summary>
    /// A new key helper must also be added here, or DeleteModifiedSinceValues will not remove its
    /// value.
    /// </summary>
    private static string[] GetModifiedSinceKeys(Guid accountId) => new[]
    {
        GetModifiedSinceKeyForDocuments(accountId),
        GetModifiedSinceKeyForProjects(accountId),
        GetModifiedSinceKeyForFolders(accountId),
        GetModifiedSinceKeyForLayers(accountId),
        GetModifiedSinceKeyForIssues(accountId),
    };

    /// <summary>
    /// The stored modified-since value of a key, or null when it is missing or unreadable.
    /// </summary>
    private async Task<DateTimeOffset?> GetModifiedSinceFromSettings(string key)
    {
        var commonDb = await _db.GetCommonDatabase();
        var settingRepo = await commonDb.GetRepository<Setting>();
        var setting = await settingRepo.Find(key);
        // A null Value or text that does not parse makes TryParse return false, so the method
        // returns null instead of throwing.
        return DateTimeOffset.TryParse(setting?.Value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var value) ? value : null;
    }
}
