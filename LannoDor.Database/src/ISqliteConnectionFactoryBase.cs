/*
 * Maps a database name to a platform file path and an async SQLite connection.
 */
using SQLite;

namespace LannoDor.Database;

public interface ISqliteConnectionFactoryBase
{
    string GetPlatformDatabasePath(string databaseName);
    SQLiteAsyncConnection GetAsyncConnection(string databaseName);
}
