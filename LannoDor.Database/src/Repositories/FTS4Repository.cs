using System.Threading.Tasks;
using LannoDor.Database.Extensions;
using SQLite;

namespace LannoDor.Database.Repositories
{
    public class FTS4Repository<T> : FTSRepository<T> where T : class, new()
    {
        public FTS4Repository(SQLiteAsyncConnection db) : base(db)
        {
        }

        /// <summary>
        /// An update is a delete of the old row's entry before and an insert of the new one after,
        /// the trigger set that SearchDatabaseConnection migrates older databases to.
        /// </summary>
        public override Task CreateFTSIndex()
        {
            return _db.ExecuteAsync(new[]
            {
                $"CREATE VIRTUAL TABLE IF NOT EXISTS {IndexName} USING fts4({FTSColumn})",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Insert AFTER INSERT ON {TableName} BEGIN INSERT INTO {IndexName}(docid, {FTSColumn}) VALUES(new.rowid, new.{FTSColumn}); END",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Delete BEFORE DELETE ON {TableName} BEGIN DELETE FROM {IndexName} WHERE docid=old.rowid; END",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Update_Before BEFORE UPDATE ON {TableName} BEGIN DELETE FROM {IndexName} WHERE docid=old.rowid; END",
                $"CREATE TRIGGER IF NOT EXISTS {TableName}_Update_After AFTER UPDATE ON {TableName} BEGIN INSERT INTO {IndexName}(docid, {FTSColumn}) VALUES(new.rowid, new.{FTSColumn}); END",
            });
        }
    }
}
