/*
 * Decorates an IRepository<T> so that writes hand each entity to EncryptFields before the inner
 * repository sees it, and reads hand results to DecryptFields afterwards. Deletes, drops, column
 * checks and Exists are forwarded as they are, since they return no entities and write no field
 * values. Predicates are forwarded unchanged to the inner repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Logging;
using SQLite;

namespace LannoDor.Database.Repositories
{
    /// <summary>
    /// Wraps the plain repository of an entity with encrypted fields: fields are encrypted before
    /// each write and decrypted after each read, so only the encrypted columns reach the file.
    /// </summary>
    public class EncryptedRepository<T> : IRepository<T> where T : class, IEncryptedEntity, new()
    {
        /// <summary>
        /// The inner repository runs all SQL; this class only transforms entities around it.
        /// </summary>
        private readonly IRepository<T> _repository;
        private readonly IFieldEncryptionService _encryptionService;
        private readonly ILogger _logger;

        public EncryptedRepository(IRepository<T> repository, IFieldEncryptionService encryptionService, ILoggerFactory loggerFactory)
        {
            _repository = repository;
            _encryptionService = encryptionService;
            // The logger is named after this wrapper type.
            _logger = loggerFactory.GetLogger<EncryptedRepository<T>>();
        }

        private TEntity Encrypt<TEntity>(TEntity entity) where TEntity : T
        {
            // The caller's own object is passed to EncryptFields and then written, with no copy
            // made here. A null entity passes through.
            entity?.EncryptFields(_encryptionService);
            return entity;
        }

        private IList<TEntity> EncryptAll<TEntity>(IEnumerable<TEntity> entities) where TEntity : T
        {
            // ToList enumerates the input once. The list holds the same entity objects, each
            // encrypted in place.
            List<TEntity> list = entities.ToList();
            list.ForEach(entity => Encrypt(entity));
            return list;
        }

        /// <summary>
        /// A value that cannot be decrypted (the key changed, e.g. after a reinstall) leaves the
        /// plain field empty instead of failing the whole read.
        /// </summary>
        private TEntity Decrypt<TEntity>(TEntity entity) where TEntity : T
        {
            // Each entity is decrypted in its own try, so in DecryptAll one bad row does not stop
            // the others.
            try
            {
                entity?.DecryptFields(_encryptionService);
            }
            catch (Exception e)
            {
                // The log entry carries only the type name and the exception message.
                _logger.Warn($"Could not decrypt {typeof(T).Name}: {e.Message}");
            }

            return entity;
        }

        /// <summary>
        /// The inner read is awaited first; decryption then runs on the awaited entity.
        /// </summary>
        private async Task<TEntity> Decrypt<TEntity>(Task<TEntity> entity) where TEntity : T => Decrypt(await entity);

        private async Task<List<TEntity>> DecryptAll<TEntity>(Task<List<TEntity>> entities) where TEntity : T
        {
            List<TEntity> result = await entities;
            // A null list is returned as null without decrypting anything.
            result?.ForEach(entity => Decrypt(entity));
            return result;
        }

        public Task<List<T>> Get() => DecryptAll(_repository.Get());

        public Task<T> Get(object pk) => Decrypt(_repository.Get(pk));

        public Task<T> Find(object pk) => Decrypt(_repository.Find(pk));

        public Task<List<T>> List<TValue>(Expression<Func<T, bool>> predicate = null, Expression<Func<T, TValue>> orderBy = null, bool descending = false)
            => DecryptAll(_repository.List(predicate, orderBy, descending));

        public Task<List<T>> List(Expression<Func<T, bool>> predicate = null) => DecryptAll(_repository.List(predicate));

        /// <summary>
        /// The row-id variants derive from T, so they go through the same decryption.
        /// </summary>
        public Task<TWithRowId> GetWithRowId<TWithRowId>(object pk) where TWithRowId : class, IEntityWithRowId<T>, T, new()
            => Decrypt(_repository.GetWithRowId<TWithRowId>(pk));

        public Task<List<TWithRowId>> ListWithRowIds<TWithRowId>(Expression<Func<T, bool>> predicate = null) where TWithRowId : class, IEntityWithRowId<T>, T, new()
            => DecryptAll(_repository.ListWithRowIds<TWithRowId>(predicate));

        public Task<List<TWithRowId>> ListWithRowIds<TWithRowId, TItem>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, CancellationToken token = default) where TWithRowId : class, IEntityWithRowId<T>, T, new()
            => DecryptAll(_repository.ListWithRowIds<TWithRowId, TItem>(items, predicate, token));

        /// <summary>
        /// The predicate is translated by the inner repository and decides which rows come back;
        /// only the row returned is decrypted.
        /// </summary>
        public Task<T> Get(Expression<Func<T, bool>> predicate) => Decrypt(_repository.Get(predicate));

        /// <summary>
        /// Rows read through the raw query come back with their fields still encrypted.
        /// </summary>
        public AsyncTableQuery<T> AsQueryable() => _repository.AsQueryable();

        /// <summary>
        /// Encrypt runs before the inner call starts, so the entity is already changed when the
        /// returned task is created.
        /// </summary>
        public Task<int> Insert(T entity) => _repository.Insert(Encrypt(entity));

        public Task InsertAll(IList<T> entities) => _repository.InsertAll(EncryptAll(entities));

        public Task<int> Update(T entity) => _repository.Update(Encrypt(entity));

        public Task UpdateAll(IList<T> entities) => _repository.UpdateAll(EncryptAll(entities));

        public Task<int> InsertOrUpdate(T entity) => _repository.InsertOrUpdate(Encrypt(entity));

        /// <summary>
        /// Deletes take the entity as given, with no encryption.
        /// </summary>
        public Task<int> Delete(T entity) => _repository.Delete(entity);

        public Task<int> DeleteByKey(object pk) => _repository.DeleteByKey(pk);

        public Task DeleteAll<TDelete>(IEnumerable<TDelete> entities, Func<TDelete, object> keyValuesSelector, CancellationToken token = default) where TDelete : class
            => _repository.DeleteAll(entities, keyValuesSelector, token);

        public Task DeleteAll<TDelete>(IEnumerable<TDelete> entities, Func<TDelete, object> keyValuesSelector, string keyColumnName, CancellationToken token = default) where TDelete : class
            => _repository.DeleteAll(entities, keyValuesSelector, keyColumnName, token);

        public Task DeleteAll(object key, string keyColumnName, CancellationToken token = default)
            => _repository.DeleteAll(key, keyColumnName, token);

        public Task DeleteAll(IEnumerable<object> keys, string keyColumnName, CancellationToken token = default)
            => _repository.DeleteAll(keys, keyColumnName, token);

        public Task Drop(bool recreate = true) => _repository.Drop(recreate);

        /// <summary>
        /// A lazily built sequence is materialised by EncryptAll before the inner call.
        /// </summary>
        public Task InsertOrUpdateAll(IEnumerable<T> entities) => _repository.InsertOrUpdateAll(EncryptAll(entities));

        public Task<List<T>> List<TItem>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, CancellationToken token = default)
            => DecryptAll(_repository.List(items, predicate, token));

        public Task<List<T>> List<TItem, TValue>(IEnumerable<TItem> items, Func<IEnumerable<TItem>, Expression<Func<T, bool>>> predicate, Func<T, TValue> orderBy, bool descending = false)
            => DecryptAll(_repository.List(items, predicate, orderBy, descending));

        /// <summary>
        /// TOut must derive from T, so mapped results can be decrypted like T.
        /// </summary>
        public Task<List<TOut>> FromSql<TOut>(string sqlQuery, params object[] param) where TOut : class, T, new()
            => DecryptAll(_repository.FromSql<TOut>(sqlQuery, param));

        public Task<List<T>> FromSql(string sqlQuery, params object[] param) => DecryptAll(_repository.FromSql(sqlQuery, param));

        public Task<bool> ColumnExists(string columnName) => _repository.ColumnExists(columnName);

        /// <summary>
        /// Replacement rows are encrypted like inserts.
        /// </summary>
        public Task ReplaceAll(IEnumerable<T> entities) => _repository.ReplaceAll(EncryptAll(entities));

        /// <summary>
        /// Exists returns only a bool, so there is nothing to decrypt.
        /// </summary>
        public Task<bool> Exists(Expression<Func<T, bool>> predicate) => _repository.Exists(predicate);
    }
}
