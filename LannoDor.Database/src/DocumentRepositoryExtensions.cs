using System.Linq.Expressions;
using LannoDor.Client.Entities;

namespace LannoDor.Database;

/// <summary>
/// Row-id reads of documents where the caller leaves the row-id type out: documents come back
/// as DocumentWithRowId.
/// </summary>
public static class DocumentRepositoryExtensions
{
    public static Task<List<DocumentWithRowId>> ListWithRowIds(this IRepository<Document> repository, Expression<Func<Document, bool>> predicate)
    {
        return repository.ListWithRowIds<DocumentWithRowId>(predicate);
    }

    public static Task<List<DocumentWithRowId>> ListWithRowIds<TItem>(this IRepository<Document> repository, IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<Document, bool>>> predicate, CancellationToken token = default)
    {
        return repository.ListWithRowIds<DocumentWithRowId, TItem>(items, predicate, token);
    }
}
