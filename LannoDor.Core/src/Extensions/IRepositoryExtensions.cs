using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Client.Interfaces;
using LannoDor.Database;

namespace LannoDor.Core.Extensions;

/// <summary>
/// Extension methods for <see cref="IRepository{T}"/> to remove synchronized entities and related entities.
/// </summary>
public static class IRepositoryExtensions
{
    /// <summary>
    /// Deletes all synchronized entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <returns>Task.</returns>
    public static async Task DeleteSyncedItems<T>(this IRepository<T> repository)
        where T : class, IKeyEntity, ISynchronizableEntity, new()
    {
        // IsDirty marks local changes not yet sent. Those rows are kept so unsent offline edits
        // survive the clear, and only synchronized rows are loaded for deletion.
        var itemsToClear = await repository.List(x => !x.IsDirty);

        await repository.DeleteAll(itemsToClear, x => x.Id);
    }

    /// <summary>
    /// Deletes all synchronized entities from the repository corresponding to the given project ID.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="projectId">The project ID.</param>
    /// <returns>Task.</returns>
    public static async Task DeleteSyncedItems<T>(this IRepository<T> repository, Guid projectId)
        where T : class, IKeyEntity, ISynchronizableEntity, IProjectRelatedEntity, new()
    {
        // Only rows already synchronized for this one project are removed. Dirty rows of the same
        // project and rows of other projects stay untouched.
        var itemsToClear = await repository.List(x => !x.IsDirty && x.ProjectId == projectId);

        // Deletion uses Id as the key, which IKeyEntity guarantees for this overload.
        await repository.DeleteAll(itemsToClear, x => x.Id);
    }

    /// <summary>
    /// Deletes all project-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="projectIds">The collection of project IDs.</param>
    /// <returns>Task<List<T>>.</returns>
    public static Task<List<T>> DeleteProjectRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> projectIds)
        where T : class, IKeyEntity, IProjectRelatedEntity, new()
        => repository.DeleteProjectRelatedItems(projectIds, x => x.Id);

    /// <summary>
    /// Deletes all daily report-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="dailyReportIds">The collection of daily report IDs.</param>
    /// <returns>Task<List<T>>.</returns>
    public static Task<List<T>> DeleteDailyReportRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> dailyReportIds)
        where T : class, IKeyEntity, IDailyReportEntity, new()
        => repository.DeleteDailyReportRelatedItems(dailyReportIds, x => x.Id);

    /// <summary>
    /// Deletes all project-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="projectIds">The collection of project IDs.</param>
    /// <param name="primaryKeySelector">The primary key selector.</param>
    /// <returns>Task&lt;List`1&gt;.</returns>
    public static async Task<List<T>> DeleteProjectRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> projectIds, Func<T, object> primaryKeySelector)
        where T : class, IProjectRelatedEntity, new()
    {
        // Unlike DeleteSyncedItems, this ignores IsDirty, so unsent local edits for these projects
        // are removed too. An empty id collection matches no row, so nothing is deleted and an
        // empty list is returned.
        var itemsToClear = await repository.List(projectIds, ids => x => ids.Contains(x.ProjectId));

        // Loading and deleting are two separate calls, so a row added between them is not deleted
        // and is not in the returned list. The selector decides which key identifies each row to
        // delete. That is why types without IKeyEntity, or keyed by something other than Id, use
        // this overload.
        await repository.DeleteAll(itemsToClear, primaryKeySelector);

        // The rows are returned as they were loaded before deletion, so callers can use their ids
        // to remove dependent rows in other tables.
        return itemsToClear;
    }

    /// <summary>
    /// Deletes all daily report-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="dailyReportIds">The collection of daily report IDs.</param>
    /// <param name="primaryKeySelector">The primary key selector.</param>
    /// <returns>Task&lt;List`1&gt;.</returns>
    public static async Task<List<T>> DeleteDailyReportRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> dailyReportIds, Func<T, object> primaryKeySelector)
        where T : class, IDailyReportEntity, new()
    {
        // Dirty state is not checked here either. Every row whose DailyReportId is in the
        // collection is removed, synchronized or not.
        var itemsToClear = await repository.List(dailyReportIds, ids => x => ids.Contains(x.DailyReportId));

        // The selector must return the same key the table's delete uses for this type. Otherwise
        // the loaded rows may not match stored rows.
        await repository.DeleteAll(itemsToClear, primaryKeySelector);

        // The removed rows are returned so deletion can cascade to records keyed by these rows.
        return itemsToClear;
    }

    /// <summary>
    /// Deletes all takeoff-snapshot related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="takeoffSnapshotIds">The collection of takeoff snapshot IDs.</param>
    /// <returns>Task<List<T>>.</returns>
    public static Task<List<T>> DeleteTakeoffSnapshotRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> takeoffSnapshotIds)
        where T : class, IKeyEntity, ITakeoffSnapshotEntity, new()
        => repository.DeleteTakeoffSnapshotRelatedItems(takeoffSnapshotIds, x => x.Id);

    /// <summary>
    /// Deletes all takeoff-snapshot related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="takeoffSnapshotIds">The collection of takeoff snapshot IDs.</param>
    /// <param name="primaryKeySelector">The primary key selector.</param>
    /// <returns>Task&lt;List`1&gt;.</returns>
    public static async Task<List<T>> DeleteTakeoffSnapshotRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> takeoffSnapshotIds, Func<T, object> primaryKeySelector)
        where T : class, ITakeoffSnapshotEntity, new()
    {
        // Every row linked to one of the given takeoff snapshots is selected, whatever its dirty
        // state.
        var itemsToClear = await repository.List(takeoffSnapshotIds, ids => x => ids.Contains(x.TakeoffSnapshotId));

        // A row not selected above is never deleted, even if it is added to the table before this
        // call.
        await repository.DeleteAll(itemsToClear, primaryKeySelector);

        return itemsToClear;
    }

    /// <summary>
    /// Deletes all workflow-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="workflowIds">The collection of workflow IDs.</param>
    /// <returns>Task<List<T>>.</returns>
    public static Task<List<T>> DeleteWorkflowRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> workflowIds)
        where T : class, IKeyEntity, IWorkflowEntity, new()
        => repository.DeleteWorkflowRelatedItems(workflowIds, x => x.Id);

    /// <summary>
    /// Deletes all workflow-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="workflowIds">The collection of workflow IDs.</param>
    /// <param name="primaryKeySelector">The primary key selector.</param>
    /// <returns>Task&lt;List`1&gt;.</returns>
    public static async Task<List<T>> DeleteWorkflowRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> workflowIds, Func<T, object> primaryKeySelector)
        where T : class, IWorkflowEntity, new()
    {
        // Every row whose WorkflowId is in the collection is selected, including rows not yet
        // synchronized.
        var itemsToClear = await repository.List(workflowIds, ids => x => ids.Contains(x.WorkflowId));

        await repository.DeleteAll(itemsToClear, primaryKeySelector);

        // The list loaded before deletion is returned so callers can follow up on related data.
        return itemsToClear;
    }

    /// <summary>
    /// Deletes all document-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="documentIds">The collection of document IDs.</param>
    /// <returns>Task<IList<T>>.</returns>
    public static Task<IList<T>> DeleteDocumentRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> documentIds)
        where T : class, IKeyEntity, IDocumentRelatedEntity, new()
        => repository.DeleteDocumentRelatedItems(documentIds, x => x.Id);

    /// <summary>
    /// Deletes all document-related entities from the repository.
    /// </summary>
    /// <typeparam name="T">The type of the entity.</typeparam>
    /// <param name="repository">The repository.</param>
    /// <param name="documentIds">The collection of document IDs.</param>
    /// <param name="primaryKeySelector">The primary key selector.</param>
    /// <returns>Task&lt;IList`1&gt;.</returns>
    public static async Task<IList<T>> DeleteDocumentRelatedItems<T>(this IRepository<T> repository, IEnumerable<Guid> documentIds, Func<T, object> primaryKeySelector)
        where T : class, IDocumentRelatedEntity, new()
    {
        // Every row whose DocumentId is in the collection is selected, including unsent local
        // changes.
        var itemsToClear = await repository.List(documentIds, ids => x => ids.Contains(x.DocumentId));

        await repository.DeleteAll(itemsToClear, primaryKeySelector);

        // This returns IList rather than List, unlike the sibling methods. Callers of the document
        // variant see only the interface.
        return itemsToClear;
    }
}
