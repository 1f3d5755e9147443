/*
 * Names the SQLite full-text search module in use, or None.
 */
namespace LannoDor.Database.Entities;

public enum FTSVersion
{
    None = 0,
    FTS4 = 1,
    FTS5 = 2
}
