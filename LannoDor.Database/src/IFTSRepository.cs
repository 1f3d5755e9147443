namespace LannoDor.Database;

/// <summary>
/// Repository of a table that has a full-text index beside it; the index follows the table's
/// inserts, updates and deletes, and is searched with MATCH through FromSql.
/// </summary>
public interface IFTSRepository<T> : IRepository<T>
    where T : class, new()
{
    Task CreateFTSIndex();
}
