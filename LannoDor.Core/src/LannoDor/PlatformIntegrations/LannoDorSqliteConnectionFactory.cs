/*
 * Opens SQLite async connections to database files kept under one repository folder, creating that
 * folder when the factory is built.
 */
using System.IO;
using LannoDor.Database;
using SQLite;


namespace LannoDor.PlatformIntegrations
{
    public class LannoDorSqliteConnectionFactory : ISqliteConnectionFactoryBase
    {
        private readonly string _repositoryPath;

        public LannoDorSqliteConnectionFactory(string repositoryPath)
        {
            _repositoryPath = repositoryPath;
            // The folder must exist before SQLite can create a file inside it.
            if (!Directory.Exists(_repositoryPath))
            {
                Directory.CreateDirectory(_repositoryPath);
            }
        }

        public SQLiteAsyncConnection GetAsyncConnection(string databaseName)
        {
            // Create makes the file on first use, FullMutex serializes access on the connection,
            // and DateTime values are stored as ticks.
            return new SQLiteAsyncConnection(GetPlatformDatabasePath(databaseName),
                 SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.Create, storeDateTimeAsTicks: true);
        }

        public string GetPlatformDatabasePath(string databaseName)
        {
            return Path.Combine(_repositoryPath, databaseName);
        }

        
    }
}
