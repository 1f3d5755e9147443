/*
 * Declares sheet-text indexing and search for projects. Sync status is published as an observable
 * stream, and the search-text dialog answer can be observed and reset. Indexed text can be synced,
 * sized, cancelled mid-sync and cleaned up by structure, folder, project or document. Matching is
 * exposed through FTS5Match.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Entities.Sync;
using LannoDor.Core.Models.Search;
using LannoDor.Core.Services;
using LannoDor.Database;

namespace LannoDor.Core.Interfaces;

public interface ISheetTextService
{
	IObservable<SyncStatusStrings> SyncStatus { get; }

	IObservable<bool> GetAndObserveSearchTextDialogResponse();

	void ResetGetAndObserveSearchTextDialogResponse();

	Task<bool> IsTextSearchEnableForProject(Guid projectId);

	Task<bool> CanIndexSheetText(Guid projectId);

	Task SyncSheetTextForOnlineDocuments(Guid projectId);

	/// <summary>
	/// onlyLastRevision defaults to true, so the estimate covers only the last revision unless the
	/// caller asks for more.
	/// </summary>
	Task<long> EstimateDBSize(Guid projectId, bool onlyLastRevision = true);

	/// <summary>
	/// resetSyncStatus defaults to false, so by default cancelling leaves the published status
	/// alone.
	/// </summary>
	void CancelRunningSyncTask(bool resetSyncStatus = false);

	Task CleanUpSheetText(
		Account account,
		ProjectStructure projectStructure);

	/// <summary>
	/// The CleanUpSheetText overloads differ only in what was removed: a whole project structure,
	/// folders, projects or documents.
	/// </summary>
	Task CleanUpSheetText(
		Account account,
		Folder[] removedFolders);

	Task CleanUpSheetText(
		Account account,
		Project[] removedProjects);

	Task CleanUpSheetText(
		Account account,
		Document[] removedDocuments);
	
	Task CleanUpProjectSheetText(
		Account account,
		Guid projectId,
		bool allRevisions = false);

	/// <summary>
	/// documentRowId and pageIndex are optional, so the search can run across the whole project or
	/// be narrowed to one document and one page.
	/// </summary>
	Task<List<SheetTextWithKeyword>> FTS5Match(ProjectWithRowId project, SearchPatterns searchPatterns, CancellationToken token, long? documentRowId = null, int? pageIndex = null);
}
