/*
 * Offers generic CRUD and query operations over one sqlite-net table for entity type T, sharing a
 * single async connection. Simple calls go straight to sqlite-net. Raw SQL paths use
 * ExpressionSqlQueryBuilder to compile a LINQ predicate into a WHERE clause and its argument list,
 * or to reach the table mapping. Operations on large key or item sets are split into chunks of 990
 * and run as one statement per chunk. Several multi-row writes run inside a single transaction, so
 * a failure part way leaves the table unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Database.Builders;
using LannoDor.Database.Extensions;
using SQLite;

namespace LannoDor.Database.Repositories
{
    public class Repository<T> : IRepository<T> where T : class, new()
    {
        /// <summary>
        /// Protected so that subclasses can run their own queries on the same connection.
        /// </summary>
        protected readonly SQLiteAsyncConnection _db;

        public Repository(SQLiteAsyncConnection db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns a deferred query, so callers can add filters or ordering before it runs.
        /// </summary>
        public AsyncTableQuery<T> AsQueryable()
        {
            return _db.Table<T>();
        }

        public Task<List<T>> Get()
        {
            return _db.Table<T>().ToListAsync();
        }

        public async Task<List<T>> List<TValue>(Expression<Func<T, bool>> predicate = null, Expression<Func<T, TValue>> orderBy = null, bool descending = false)
        {
            // We create the query
            AsyncTableQuery<T> query = _db.Table<T>();
            // A null predicate returns every row of the table.
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            // Ordering by a function
            if (orderBy != null)
                query = descending ? query.OrderByDescending(orderBy) : query.OrderBy(orderBy);

            // Returning the mapped results
            return await query.ToListAsync();
        }

        public async Task<List<T>> List(Expression<Func<T, bool>> predicate = null)
        {
            // We create the query
            AsyncTableQuery<T> query = _db.Table<T>();
            // Same as the ordered overload, without ordering.
            if (predicate != null)
            {
                query = query.Where(predicate);
            }

            // Returning the mapped results
            return await query.ToListAsync();
        }

        public async Task<TWithRowId> GetWithRowId<TWithRowId>(object pk)
            where TWithRowId : class, IEntityWithRowId<T>, T, new()
        {
            // First we create the sql query expression
            ExpressionSqlQueryBuilder<T> builder = new ExpressionSqlQueryBuilder<T>();

            // Then we change the sql query to include rowid
            string defaultQuery = builder.TableMapping.GetByPrimaryKeySql;
            // The search ignores case, but Replace uses the exact text found, e.g. "select *" in
            // the mapping's SQL becomes "SELECT rowid, *", so the rowid column fills TWithRowId.
            int oldSelectPosition = defaultQuery.IndexOf("SELECT *", StringComparison.OrdinalIgnoreCase);
            string sqlQuery = builder.TableMapping.GetByPrimaryKeySql
                .Replace(defaultQuery.Substring(oldSelectPosition, "SELECT *".Length), "SELECT rowid, *");

            // Then we return the item
            return (await _db.QueryAsync<TWithRowId>(sqlQuery, pk)).FirstOrDefault();
        }

        public Task<List<TWithRowId>> ListWithRowIds<TWithRowId>(Expression<Func<T, bool>> predicate)
            where TWithRowId : class, IEntityWithRowId<T>, T, new()
        {
            // First we create the sql parameters
            ExpressionSqlQueryBuilder<T> builder = new ExpressionSqlQueryBuilder<T>();
            List<object> args = new List<object>();
            // CompileExpression fills args with the values that the compiled text's placeholders
            // refer to; a null predicate leaves args empty and selects all rows.
            CompileResult expressionQuery = predicate != null ? builder.CompileExpression(predicate, args) : null;

            // Then we create our sql query
            string query = "SELECT rowid, * FROM " + builder.TableMapping.TableName + (expressionQuery != null ? " WHERE " + expressionQuery.CommandText : "");

            // And we finally query our database
            return _db.QueryAsync<TWithRowId>(query, args.ToArray());
        }

        public async Task<List<TWithRowId>> ListWithRowIds<TWithRowId, TItem>(IEnumerable<TItem> items,
            Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate,
            CancellationToken token = default(CancellationToken))
            where TWithRowId : class, IEntityWithRowId<T>, T, new()
        {
            List<TWithRowId> result = new List<TWithRowId>();
            // 990 keeps each chunk under SQLite's long-standing default limit of 999 bound
            // parameters when the predicate becomes an IN list.
            foreach (IEnumerable<TItem> splitItems in items.Split(990).ToList())
            {
                result.AddRange(await ListWithRowIds<TWithRowId>(predicate(splitItems)));
                // Cancellation is checked only after a chunk completes, and on cancellation the
                // results collected so far are discarded.
                token.ThrowIfCancellationRequested();
            }

            return result;
        }

        public virtual async Task Drop(bool recreate = true)
        {
            // Dropping deletes all rows; recreate, on by default, rebuilds an empty table from T's
            // current mapping.
            await _db.DropTableAsync<T>();
            if (recreate)
            {
                await _db.CreateTableAsync<T>();
            }
        }

        public Task<T> Get(object pk)
        {
            // sqlite-net's GetAsync throws when no row has this key, whereas Find returns null.
            return _db.GetAsync<T>(pk);
        }

        public Task<T> Get(Expression<Func<T, bool>> predicate)
        {
            // Uses FindAsync, so a predicate matching no row gives null rather than an exception.
            return _db.FindAsync(predicate);
        }

        public Task<T> Find(object pk)
        {
            return _db.FindAsync<T>(pk);
        }

        public virtual Task<int> Insert(T entity)
        {
            return _db.InsertAsync(entity);
        }

        public Task<int> Update(T entity)
        {
            return _db.UpdateAsync(entity);
        }

        public virtual async Task<int> InsertOrUpdate(T entity)
        {
            // We first try to update
            int rowsAffected = await _db.UpdateAsync(entity);

            // And if that fails, we insert the new value
            if (rowsAffected == 0)
            {
                rowsAffected = await _db.InsertAsync(entity);
            }

            return rowsAffected;
        }

        public Task<int> Delete(T entity)
        {
            return _db.DeleteAsync(entity);
        }

        public async Task<int> DeleteByKey(object pk)
        {
            // The row is loaded first so that a missing key returns 0 without running a delete.
            T entity = await _db.FindAsync<T>(pk);
            int rowsAffected = 0;
            if (entity != null)
            {
                rowsAffected = await _db.DeleteAsync(entity);
            }

            return rowsAffected;
        }

        public virtual Task InsertAll(IList<T> entities)
        {
            // The inner call passes false because it already runs inside this transaction.
            return _db.RunInTransactionAsync((conn) => conn.InsertAll(entities, false));
        }

        public virtual Task UpdateAll(IList<T> entities)
        {
            // Likewise false, since the outer transaction already covers every update.
            return _db.RunInTransactionAsync((conn) => conn.UpdateAll(entities, false));
        }

        public Task DeleteAll<TDelete>(IEnumerable<TDelete> entities, Func<TDelete, object> keyValuesSelector, CancellationToken token = default(CancellationToken))
            where TDelete: class
        {
            // First we get our values
            Type type = typeof(T);

            // Then we directly return primary keys
            return DeleteAll(entities, keyValuesSelector, type.GetPrimaryKey().GetColumnName(), token);
        }

        public Task DeleteAll<TDelete>(IEnumerable<TDelete> entities, Func<TDelete, object> keyValuesSelector, string keyColumnName, CancellationToken token = default(CancellationToken))
            where TDelete : class
        {
            // keyValuesSelector maps each item to its key value; the keys are then deleted in
            // chunks by the overload below.
            return DeleteAll(entities.Select(keyValuesSelector), keyColumnName, token);
        }

        public Task DeleteAll(object key, string keyColumnName, CancellationToken token = default(CancellationToken))
        {
            // Wraps the single key so the same chunked delete path is used.
            return DeleteAll(new object[] {key}, keyColumnName, token);
        }

        public async Task DeleteAll(IEnumerable<object> keys, string keyColumnName, CancellationToken token = default(CancellationToken))
        {
            // Null or empty keys return before any SQL runs.
            if (keys?.Any() != true)
            {
                return;
            }

            // For example, 2500 keys run three deletes of 990, 990 and 520 keys, each committed
            // separately, so a cancellation or error keeps chunks already deleted.
            foreach (IEnumerable<object> splitKeys in keys.Split(990))
            {
                Type type = typeof(T);
                // One "?" per key, e.g. "?,?,?" for three keys, bound by position to splitKeys.
                string placeholdersString = string.Join(",", Enumerable.Repeat("?", splitKeys.Count()));
                // The table is named from T's Table attribute, or from its type name without one.
                string deleteQuery = $"delete from {type.GetTableName()} where {keyColumnName} in ({placeholdersString})";
                await _db.ExecuteAsync(deleteQuery, splitKeys.ToArray());

                token.ThrowIfCancellationRequested();
            }
        }

        public virtual async Task InsertOrUpdateAll(IEnumerable<T> entities)
        {
            // One transaction covers every entity, so either all rows are written or none are.
            await _db.RunInTransactionAsync((syncDb) =>
            {
                foreach (T entity in entities)
                {
                    // Each entity is first updated by key and inserted only when no row matched.
                    int result = syncDb.Update(entity);
                    if (result == 0)
                    {
                        syncDb.Insert(entity);
                    }
                }
            });
        }

        public async Task<List<T>> List<TItem>(
            IEnumerable<TItem> items, 
            Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, 
            CancellationToken token = default(CancellationToken))
        {
            List<T> result = new List<T>();
            // Chunks are queried in turn and concatenated in chunk order; the combined list has no
            // overall ordering.
            foreach (IEnumerable<TItem> splitItems in items.Split(990).ToList())
            {
                result.AddRange(await List(predicate(splitItems)));
                token.ThrowIfCancellationRequested();
            }

            return result;
        }

        public async Task<List<T>> List<TItem, TValue>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>>predicate, Func<T, TValue> orderBy, bool descending = false)
        {
            List<T> result = await List(items, predicate);

            // Ordering happens in memory after all chunks are fetched, because a per-query ORDER
            // BY would only sort within each chunk.
            return descending ? result.OrderByDescending(orderBy).ToList() : result.OrderBy(orderBy).ToList();
        }

        public Task<List<TOut>> FromSql<TOut>(string sqlQuery, params object[] param)
            where TOut : class, T, new()
        {
            // Runs raw SQL with positional "?" parameters, mapping columns onto TOut by name.
            return _db.QueryAsync<TOut>(sqlQuery, param);
        }

        public Task<List<T>> FromSql(string sqlQuery, params object[] param)
        {
            return _db.QueryAsync<T>(sqlQuery, param);
        }

        public Task<bool> ColumnExists(string columnName)
        {
            // Checks T's mapped table, using the case-insensitive column comparison.
            return _db.ColumnExists<T>(columnName);
        }

        public Task ReplaceAll(IEnumerable<T> entities)
        {
            // Delete and insert share one transaction, so if an insert fails the deleted rows are
            // restored.
            return _db.RunInTransactionAsync((tran) =>
            {
                // First we remove all element
                tran.DeleteAll<T>();

                // And then we run in transaction an insert all
                tran.InsertAll(entities, true);
            });
        }

        public async Task<bool> Exists(Expression<Func<T, bool>> predicate)
        {
            // First we create the sql query expression
            ExpressionSqlQueryBuilder<T> builder = new ExpressionSqlQueryBuilder<T>();
            List<object> args = new List<object>();
            // Unlike ListWithRowIds, a predicate is required here, since its compiled text always
            // forms the WHERE clause.
            CompileResult expressionQuery = builder.CompileExpression(predicate, args);
            string existsQuery = "SELECT count(1) FROM " + builder.TableMapping.TableName + " WHERE " + expressionQuery.CommandText;

            // And we finally query our database to check if there are any element
            int existingElementsCount = await _db.ExecuteScalarAsync<int>(existsQuery, args.ToArray());
            // count(1) counts the matching rows, so any count above zero means at least one row
            // matches.
            return existingElementsCount > 0;
        }
    }
}
