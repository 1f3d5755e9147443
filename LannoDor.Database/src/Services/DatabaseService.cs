using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Database.Entities;

namespace LannoDor.Database.Services
{
    /// <summary>
    /// Opens each database file once and hands out the same connection until it is freed: the
    /// common database, and per account the user, search and statistics databases, all in the
    /// folder of the connection factory. A database is migrated and its tables created when it is
    /// first opened.
    /// </summary>
    public class DatabaseService : IDatabaseService
    {
        private readonly ISqliteConnectionFactoryBase _factory;
        private readonly FTSVersion _ftsVersion;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, DatabaseConnection> _databases = new Dictionary<string, DatabaseConnection>();

        public DatabaseService(ISqliteConnectionFactoryBase factory, FTSVersion ftsVersion)
        {
            _factory = factory;
            _ftsVersion = ftsVersion;
        }

        public Task<IDatabaseConnection> GetCommonDatabase()
        {
            return GetDatabase(CommonDatabaseName, true, () => new CommonDatabaseConnection(_factory));
        }

        public Task<IDatabaseConnection> GetUserDatabase(Account account, bool autoCreate = true)
        {
            return GetDatabase(UserDatabaseConnection.GetDatabaseName(account), autoCreate, () => new UserDatabaseConnection(_factory, account));
        }

        public Task<IDatabaseConnection> GetSearchDatabase(Account account, bool autoCreate = true)
        {
            return GetDatabase(SearchDatabaseConnection.GetDatabaseName(account), autoCreate, () => new SearchDatabaseConnection(_factory, account, _ftsVersion));
        }

        public Task<IDatabaseConnection> GetStatsDatabase(Account account, bool autoCreate = true)
        {
            return GetDatabase(StatsDatabaseConnection.GetDatabaseName(account), autoCreate, () => new StatsDatabaseConnection(_factory, account));
        }

        public string GetUserDbStoragePath(Account account)
        {
            return _factory.GetPlatformDatabasePath(UserDatabaseConnection.GetDatabaseName(account));
        }

        /// <summary>
        /// Closes the user, search and statistics databases of the account, or of every account
        /// when none is given; the next Get opens them again from their files. The common
        /// database is shared by all accounts and stays open.
        /// </summary>
        public void FreeDatabases(Account account = null)
        {
            List<DatabaseConnection> toClose = new List<DatabaseConnection>();
            _lock.Wait();
            try
            {
                IEnumerable<string> names = account == null
                    ? new List<string>(_databases.Keys)
                    : new[]
                    {
                        UserDatabaseConnection.GetDatabaseName(account),
                        SearchDatabaseConnection.GetDatabaseName(account),
                        StatsDatabaseConnection.GetDatabaseName(account)
                    };
                foreach (string name in names)
                {
                    if (name != CommonDatabaseName && _databases.Remove(name, out DatabaseConnection database))
                    {
                        toClose.Add(database);
                    }
                }
            }
            finally
            {
                _lock.Release();
            }

            foreach (DatabaseConnection database in toClose)
            {
                database.Close().Wait();
            }
        }

        private static string CommonDatabaseName => "lannodor.dat";

        /// <summary>
        /// Without autoCreate a database whose file does not exist yet is not created, and null is
        /// returned.
        /// </summary>
        private async Task<IDatabaseConnection> GetDatabase(string databaseName, bool autoCreate, Func<DatabaseConnection> create)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_databases.TryGetValue(databaseName, out DatabaseConnection database))
                {
                    return database;
                }

                if (!autoCreate && !File.Exists(_factory.GetPlatformDatabasePath(databaseName)))
                {
                    return null;
                }

                database = create();
                await database.Initialize().ConfigureAwait(false);

                _databases[databaseName] = database;
                return database;
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
