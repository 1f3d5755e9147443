/*
 * Contract for one open database, offering typed and full-text repositories, raw SQL queries and
 * commands, compaction, and column checks.
 */
using LannoDor.Client.Entities;
using LannoDor.Database.Entities;

namespace LannoDor.Database;

public interface IDatabaseConnection
{
    Task<IRepository<T>> GetRepository<T>() where T : class, new();
    Task<IFTSRepository<T>> GetFTSRepository<T>() where T : class, new();
    Task Vacuum();

    Task<List<T>> QueryAsync<T>(string sqlQuery, params object[] args) where T : new();
    Task ExecuteAsync(string sqlQuery, params object[] args);
    /// <summary>
    /// Takes a batch of statements in one call, without parameters.
    /// </summary>
    Task ExecuteAsync(string[] sqlQueries);
    Task<bool> ColumnExists<T>(string columnName);
}
