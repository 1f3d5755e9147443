using System.Threading.Tasks;
using LannoDor.Database.Extensions;
using SQLite;

namespace LannoDor.Database.Repositories
{
    /// <summary>
    /// Repository over T's table plus a full-text table named "{table}_fts_index" that indexes the
    /// FTSText column; triggers on T's table keep the index keyed by the row's rowid.
    /// </summary>
    public abstract class FTSRepository<T> : Repository<T>, IFTSRepository<T> where T : class, new()
    {
        protected const string FTSColumn = "FTSText";

        protected FTSRepository(SQLiteAsyncConnection db) : base(db)
        {
        }

        protected string TableName => typeof(T).GetTableName();

        protected string IndexName => TableName + "_fts_index";

        public abstract Task CreateFTSIndex();

        /// <summary>
        /// Dropping the table drops its triggers; the index table goes too, and both come back
        /// empty when recreate is set.
        /// </summary>
        public override async Task Drop(bool recreate = true)
        {
            await _db.ExecuteAsync($"DROP TABLE IF EXISTS {IndexName}");
            await base.Drop(recreate);
            if (recreate)
            {
                await CreateFTSIndex();
            }
        }
    }
}
