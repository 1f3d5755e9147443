/*
 * Generic data-access contract for one entity type T over the sqlite-net async API. It reads by
 * primary key, LINQ predicate or raw SQL, and writes single rows or batches through insert,
 * update, upsert, replace and delete. Batch reads take an item collection together with a function
 * that turns those items into one filter expression, and most batch operations accept a
 * cancellation token.
 */
using System.Linq.Expressions;
using LannoDor.Client.Entities;
using SQLite;

namespace LannoDor.Database;

public interface IRepository<T>
    where T : class, new()
{
    Task<List<T>> Get();
    Task<T> Get(object pk);
    Task<T> Find(object pk);
    Task<List<T>> List<TValue>(Expression<Func<T, bool>> predicate = null, Expression<Func<T, TValue>> orderBy = null, bool descending = false);
    Task<List<T>> List(Expression<Func<T, bool>> predicate = null);
    /// <summary>
    /// TWithRowId must both derive from T and implement IEntityWithRowId&lt;T&gt;, so each result
    /// can also be used wherever a T is expected.
    /// </summary>
    Task<TWithRowId> GetWithRowId<TWithRowId>(object pk) where TWithRowId : class, IEntityWithRowId<T>, T, new();
    Task<List<TWithRowId>> ListWithRowIds<TWithRowId>(Expression<Func<T, bool>> predicate = null) where TWithRowId : class, IEntityWithRowId<T>, T, new();
    /// <summary>
    /// The predicate factory receives the whole item collection and returns a single filter
    /// expression to apply.
    /// </summary>
    Task<List<TWithRowId>> ListWithRowIds<TWithRowId, TItem>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, CancellationToken token = default) where TWithRowId : class, IEntityWithRowId<T>, T, new();
    Task<T> Get(Expression<Func<T, bool>> predicate);
    AsyncTableQuery<T> AsQueryable();
    Task<int> Insert(T entity);
    Task InsertAll(IList<T> entities);
    Task<int> Update(T entity);
    Task UpdateAll(IList<T> entities);
    Task<int> InsertOrUpdate(T entity);
    Task<int> Delete(T entity);
    Task<int> DeleteByKey(object ok);
    Task DeleteAll<TDelete>(IEnumerable<TDelete> entities, Func<TDelete, object> keyValuesSelector, CancellationToken token = default) where TDelete : class;
    /// <summary>
    /// keyValuesSelector maps each input object to a key value, and keyColumnName names the column
    /// those values are matched against.
    /// </summary>
    Task DeleteAll<TDelete>(IEnumerable<TDelete> entities, Func<TDelete, object> keyValuesSelector, string keyColumnName, CancellationToken token = default) where TDelete : class;
    Task DeleteAll(object key, string keyColumnName, CancellationToken token = default);
    Task DeleteAll(IEnumerable<object> keys, string keyColumnName, CancellationToken token = default);
    Task Drop(bool recreate = true);
    Task InsertOrUpdateAll(IEnumerable<T> entities);
    Task<List<T>> List<TItem>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, CancellationToken token = default);
    /// <summary>
    /// Unlike the single-predicate List overload, orderBy here is a plain delegate rather than an
    /// expression.
    /// </summary>
    Task<List<T>> List<TItem, TValue>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, Func<T, TValue> orderBy, bool descending = false);
    Task<List<TOut>> FromSql<TOut>(string sqlQuery, params object[] param) where TOut : class, T, new();
    Task<List<T>> FromSql(string sqlQuery, params object[] param);
    Task<bool> ColumnExists(string columnName);
    Task ReplaceAll(IEnumerable<T> entities);
    Task<bool> Exists(Expression<Func<T, bool>> predicate);
}
