/*
 * Runs a project file search off the calling thread and hands the folders and documents it finds
 * to SetFilesAndFolders. The worker reports back only through a TaskCompletionSource, which the
 * caller's token can cancel. Waiting therefore stops on cancellation, while the search itself
 * keeps running with CancellationToken.None.
 */
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.Services;

public partial class ProjectBrowseService
{
    public async Task SearchAndFilterFiles(
        SearchLocationSettings settings,
        CancellationToken token,
        Context context)
    {
        var searchQuery = await _searchQuery.Take(1);
        var project = await _projectService.GetSimpleProject(context.ProjectId).ConfigureAwait(false);
        
        var tcs = new TaskCompletionSource<SearchResult>();
        // On cancellation the awaited task fails with TaskCanceledException, even if the worker
        // never started or is still running; the registration is disposed when the method exits.
        using var registration = token.Register(() => tcs.TrySetCanceled(token));
        Task.Run(() => SearchFolderFilesRecursive([0], ItemType.Folder, tcs, context, settings), token)
            .FireAndForget();
        await tcs.Task.ConfigureAwait(false);

        token.ThrowIfCancellationRequested();

        // Reading Result cannot block here, because the task has already completed successfully.
        await SetFilesAndFolders(
            tcs.Task.Result.Folders, 
            tcs.Task.Result.Documents, 
            project, 
            searchQuery,
            token, 
            context);
    }

    /// <summary>
    /// Searches the tree under the context's folder, favorite or project root with the current
    /// query, filters and search locations, and completes the source with the folders and
    /// documents found, or with the failure.
    /// </summary>
    private async Task SearchFolderFilesRecursive(int[] levels, ItemType rootType, TaskCompletionSource<SearchResult> tcs, Context context, SearchLocationSettings? settings)
    {
        try
        {
            settings ??= _searchService.GetSearchLocationSettings();
            var query = GetSearchQuery();
            var hasQuery = HasActiveKeywordSearch(query);
            var versions = GetSelectedVersions();
            var tags = GetSelectedTags();
            var annotations = GetSelectedAnnotations();

            var documents = await _searchService.GetAllFilesInTree(context.ProjectId, context.FolderId, context.FavoriteId, versions);
            // Content search runs only when there is an active keyword query and DocumentsContent
            // is on; otherwise null is passed on as the contents.
            var contents = hasQuery && settings.DocumentsContent
                ? await _searchService.SearchDocumentContent(context.ProjectId, context.FolderId, query!, CancellationToken.None)
                : null;
            // Document names are matched when there is no keyword query or when DocumentsName is
            // set.
            var documentResults = await FilterAndMergeDocumentsResults(documents, contents, context.ProjectId, hasQuery ? query! : null!,
                versions, tags, annotations, searchInNames: !hasQuery || settings.DocumentsName);
            // Folders are returned only for a keyword query with FoldersName set; otherwise the
            // result holds an empty folder list.
            var folders = hasQuery && settings.FoldersName
                ? await _searchService.SearchFolders(context.ProjectId, context.FolderId, context.FavoriteId, query!, CancellationToken.None)
                : [];

            // TrySet calls are used because the token registration may already have cancelled the
            // source.
            tcs.TrySetResult(new SearchResult { Folders = folders, Documents = documentResults });
        }
        catch (Exception ex)
        {
            // The failure goes to the source, so the awaiting caller receives it instead of the
            // detached task.
            tcs.TrySetException(ex);
        }
    }
}
