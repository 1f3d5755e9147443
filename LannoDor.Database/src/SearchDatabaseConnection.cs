/*
 * Holds a full-text search database per account, with a SheetText table and a full-text index
 * whose FTS version is fixed at construction. Its single migration rewrites the FTS4 index
 * triggers. Table creation is overridden, so the unsupported Entities list is never read.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;
using LannoDor.Database.Entities;
using LannoDor.Database.Extensions;
using LannoDor.Database.Repositories;
using System;
using System.Threading.Tasks;

namespace LannoDor.Database
{
    internal class SearchDatabaseConnection : DatabaseConnection
    {
        private const string prefix = "search_";

        public SearchDatabaseConnection(ISqliteConnectionFactoryBase factory, Account account, FTSVersion ftsVersion) : base(factory, GetDatabaseName(account), ftsVersion) { }

        /// <summary>
        /// For UserServerId 42 this yields "search_42.dat".
        /// </summary>
        public static string GetDatabaseName(Account account) => $"{prefix}{account.UserServerId}.dat";

        protected override Func<Task>[] Migrations => new Func<Task>[]{this.UpdateFts4Triggers};

        private async Task UpdateFts4Triggers()
        {
            // Skipped for FTS5, or when no FTS4 index exists yet. A fresh file gets its index from
            // CreateTables instead.
            var migrationNotNeeded = this.FtsVersion != FTSVersion.FTS4 || !(await this.Connection.TableExistsAsync("SheetText_fts_index"));
            if (migrationNotNeeded)
            {
                return;
            }

            // The single update trigger is replaced by a pair: the old index row is deleted before
            // the update, and the new text is inserted after it, keyed by the row's rowid as
            // docid.
            string[] sqlCmds = new string[]{"DROP TRIGGER SheetText_Insert;", "DROP TRIGGER SheetText_Delete;", "DROP TRIGGER SheetText_Update;", "CREATE TRIGGER SheetText_Insert AFTER INSERT ON SheetText BEGIN INSERT INTO SheetText_fts_index(docid, FTSText) VALUES(new.rowid, new.FTSText); END", "CREATE TRIGGER SheetText_Delete BEFORE DELETE ON SheetText BEGIN DELETE FROM SheetText_fts_index WHERE docid=old.rowid; END", "CREATE TRIGGER SheetText_Update_Before BEFORE UPDATE ON SheetText BEGIN DELETE FROM SheetText_fts_index WHERE docid=old.rowid; END", "CREATE TRIGGER SheetText_Update_After AFTER UPDATE ON SheetText BEGIN INSERT INTO SheetText_fts_index(docid, FTSText) VALUES(new.rowid, new.FTSText); END"};
            await this.Connection.ExecuteAsync(sqlCmds);
        }

        /// <summary>
        /// Reading this throws, so the CreateTables override below must stay in place to keep the
        /// base class from using it.
        /// </summary>
        protected override Type[] Entities => throw new NotSupportedException();

        protected override async Task CreateTables()
        {
            await Connection.CreateTableAsync<SheetText>();
            var ftsRepo = GetFTSRepository<SheetText>(FtsVersion, this.Connection);
            await ftsRepo.CreateFTSIndex();
        }
    }
}
