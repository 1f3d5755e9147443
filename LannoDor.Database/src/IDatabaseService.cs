/*
 * Hands out one shared common database plus per-account user, search and stats databases, and
 * releases them, optionally for one account.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Database;

public interface IDatabaseService
{
    public Task<IDatabaseConnection> GetCommonDatabase();
    Task<IDatabaseConnection> GetUserDatabase(Account account, bool autoCreate = true);
    Task<IDatabaseConnection> GetSearchDatabase(Account account, bool autoCreate = true);
    Task<IDatabaseConnection> GetStatsDatabase(Account account, bool autoCreate = true);
    string GetUserDbStoragePath(Account account);
    void FreeDatabases(Account account = null);
}
