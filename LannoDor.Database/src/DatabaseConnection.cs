using MvvmCross;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Client.Interfaces;
using LannoDor.Database.Entities;
using LannoDor.Database.Extensions;
using LannoDor.Database.Repositories;
using LannoDor.Logging;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LannoDor.Database
{
    internal abstract class DatabaseConnection : IDatabaseConnection
    {
        private IFieldEncryptionService _encryptionService;
        private ILoggerFactory _loggerFactory;

        protected abstract Type[] Entities { get; }
        protected FTSVersion FtsVersion { get; }
        protected ILogger Logger { get; } = LoggerFactoryExtensions.GetLogger("DatabaseConnection");
        protected SQLiteAsyncConnection Connection { get; }
        /// <summary>
        /// Resolved lazily, so a connection that never hands out an encrypted repository does not
        /// need the service registered.
        /// </summary>
        private IFieldEncryptionService EncryptionService => _encryptionService ?? (_encryptionService = Mvx.IoCProvider.Resolve<IFieldEncryptionService>());
        private ILoggerFactory LoggerFactory => _loggerFactory ?? (_loggerFactory = Mvx.IoCProvider.Resolve<ILoggerFactory>());

        internal DatabaseConnection(ISqliteConnectionFactoryBase factory, string databaseName, FTSVersion ftsVersion = FTSVersion.None)
        {
            FtsVersion = ftsVersion;
            Connection = factory.GetAsyncConnection(databaseName);
        }

        /// <summary>
        /// Migrations run before CreateTables so they see the old schema, and CreateTables then
        /// adds any tables and columns still missing. A failed migration does not stop table
        /// creation.
        /// </summary>
        internal async Task Initialize()
        {
            await ApplyMigrations();
            await CreateTables();
        }

        public virtual Task<IRepository<T>> GetRepository<T>() where T : class, new()
        {
            var repository = new Repository<T>(this.Connection);
            if (typeof(IEncryptedEntity).IsAssignableFrom(typeof(T)))
            {
                // T is not constrained to IEncryptedEntity, so the generic wrapper type is built
                // by reflection. The argument order must match an EncryptedRepository constructor,
                // or CreateInstance throws.
                var encryptedRepositoryType = typeof(EncryptedRepository<>).MakeGenericType(typeof(T));
                var encryptedRepository = Activator.CreateInstance(encryptedRepositoryType, repository, this.EncryptionService, this.LoggerFactory);
                return Task.FromResult((IRepository<T>)encryptedRepository);
            }
            return Task.FromResult((IRepository<T>)repository);
        }

        public virtual Task<IFTSRepository<T>> GetFTSRepository<T>() where T : class, new()
        {
            var repository = this.GetFTSRepository<T>(this.FtsVersion, this.Connection);
            return Task.FromResult((IFTSRepository<T>)repository);
        }

        protected FTSRepository<T> GetFTSRepository<T>(FTSVersion version, SQLiteAsyncConnection connection) where T : class, new()
        {
            switch (version)
            {
                case FTSVersion.FTS4:
                    return new FTS4Repository<T>(connection);
                case FTSVersion.FTS5:
                    return new FTS5Repository<T>(connection);
                // A connection built with FTSVersion.None, the constructor default, throws here
                // instead of returning a repository.
                case FTSVersion.None:
                    throw SQLiteException.New(SQLite3.Result.Error, "FTS not supported");
                default:
                    throw SQLiteException.New(SQLite3.Result.Error, "FTS version not implemented");
            }
        }

        public Task Vacuum()
        {
            return Connection.ExecuteAsync("vacuum");
        }

        public Task<List<T>> QueryAsync<T>(string sqlQuery, params object[] args) where T : new()
        {
            return Connection.QueryAsync<T>(sqlQuery, args);
        }

        public Task ExecuteAsync(string sqlQuery, params object[] args)
        {
            return Connection.ExecuteAsync(sqlQuery, args);
        }

        public Task ExecuteAsync(string[] sqlQueries)
        {
            return Connection.ExecuteAsync(sqlQueries);
        }

        public Task<bool> ColumnExists<T>(string columnName)
        {
            return Connection.ColumnExists<T>(columnName);
        }

        public Task Close()
        {
            return Connection.CloseAsync();
        }

        protected virtual async Task CreateTables()
        {
            await Connection.CreateTablesAsync(CreateFlags.None, Entities);
        }

        private async Task ApplyMigrations()
        {
            var databaseVersion = await GetDatabaseVersion();
            var migrations = Migrations;
            // The version counts migrations already applied. At user_version 0 all of them run,
            // and at 3 of 5 only the last two run. When the version equals or exceeds the array
            // length, nothing runs and the version is left unchanged.
            var migrationsToApply = migrations.Skip(databaseVersion).ToArray();
            if (migrationsToApply.Any())
            {
                Logger.Info("Sqlite applying migration");
                var appliedCount = databaseVersion;
                foreach (var migration in migrationsToApply)
                {
                    try
                    {
                        await migration();
                    }
                    catch (SQLiteException e) when (e.Message.StartsWith("duplicate column name:", StringComparison.OrdinalIgnoreCase) || e.Message.StartsWith("no such table:", StringComparison.OrdinalIgnoreCase) || e.Message.StartsWith("no such column:", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info($"Ignoring sqlite migration {e.Message}");
                    }
                    catch (Exception e)
                    {
                        // Stamping the count of completed migrations makes the next Initialize
                        // retry from the failed one. Later migrations do not run this time.
                        Logger.Warn($"Error during sqlite migration {e.Message}");
                        await SetDatabaseVersion(appliedCount);
                        return;
                    }
                    appliedCount++;
                }
                // Reached only if no migration threw an unhandled error, so the stored version
                // becomes the array length.
                await SetDatabaseVersion(migrations.Length);
                Logger.Info("Sqlite migration completed");
            }
        }

        /// <summary>
        /// user_version is an integer in the SQLite file header and is 0 for a new file, so a fresh
        /// database starts by running every migration.
        /// </summary>
        private Task<int> GetDatabaseVersion() => Connection.ExecuteScalarAsync<int>("PRAGMA user_version;");

        private Task SetDatabaseVersion(int version) => Connection.ExecuteAsync($"PRAGMA user_version = {version};");

        /// <summary>
        /// The default is empty, so a subclass that doesn't override it never runs a migration or
        /// changes user_version.
        /// </summary>
        protected virtual Func<Task>[] Migrations => new Func<Task>[] { };
    }
}
