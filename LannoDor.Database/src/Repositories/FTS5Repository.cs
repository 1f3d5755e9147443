/*
 * Builds an FTS5 full-text table for T's FTSText column, with triggers on T's table that keep it
 * in step. FTS5 keys index rows by rowid, where FTS4 uses docid.
 */
using System.Threading.Tasks;
using LannoDor.Database.Extensions;
using SQLite;

namespace LannoDor.Database.Repositories
{
    public class FTS5Repository<T> : FTSRepository<T> where T : class, new()
    {
        public FTS5Repository(SQLiteAsyncConnection db) : base(db)
        {
        }

        /// <summary>
        /// Each statement uses IF NOT EXISTS, so this can run on every open; existing tables and
        /// triggers are left as they are. An update deletes the old entry before it and inserts the
        /// new one after it, keyed by rowid.
        /// </summary>
        public override Task CreateFTSIndex()
        {
            return _db.ExecuteAsync(new[]
            {
                $"CREATE VIRTUAL TABLE IF NOT EXISTS {IndexName} USING fts5({FTSColumn})",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Insert AFTER INSERT ON {TableName} BEGIN INSERT INTO {IndexName}(rowid, {FTSColumn}) VALUES(new.rowid, new.{FTSColumn}); END",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Delete BEFORE DELETE ON {TableName} BEGIN DELETE FROM {IndexName} WHERE rowid=old.rowid; END",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Update_Before BEFORE UPDATE ON {TableName} BEGIN DELETE FROM {IndexName} WHERE rowid=old.rowid; END",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Update_After AFTER UPDATE ON {TableName} BEGIN INSERT INTO {IndexName}(rowid, {FTSColumn}) VALUES(new.rowid, new.{FTSColumn}); END",
            });
        }
    }
}
