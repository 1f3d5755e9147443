using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Database.Builders;
using LannoDor.Database.Entities;
using SQLite;

namespace LannoDor.Database.Extensions
{
    internal static class SQLiteAsyncConnectionExtensions
    {
        internal static async Task<bool> TableExistsAsync(this SQLiteAsyncConnection connection, string tablename)
        {
            string existsQuery = "SELECT count(1) FROM sqlite_master WHERE name=?";
            // sqlite_master also lists indexes, views and triggers, so any schema object with this
            // name counts as existing.
            int result = await connection.ExecuteScalarAsync<int>(existsQuery, tablename);
            return result > 0;
        }

        internal static Task ExecuteAsync(this SQLiteAsyncConnection connection, string[] sqlQueries)
        {
            // All statements share one transaction; when one throws, the whole batch rolls back.
            return connection.RunInTransactionAsync(db =>
            {
                foreach (string sqlQuery in sqlQueries)
                {
                    db.Execute(sqlQuery);
                }
            });
        }

        internal static Task<bool> ColumnExists<T>(this SQLiteAsyncConnection connection, string columnName)
        {
            ExpressionSqlQueryBuilder<T> builder = new ExpressionSqlQueryBuilder<T>();
            // The table name comes from the builder's mapping of T, not from the type's name.
            return connection.ColumnExists(builder.TableMapping.TableName, columnName);
        }

        internal static async Task<bool> ColumnExists(this SQLiteAsyncConnection connection, string tableName, string columnName)
        {
            // First we get the columns
            List<TableInfo> columns = await connection.QueryAsync<TableInfo>(
                "PRAGMA table_info('" + tableName + "')");

            // Then we return if the column exists
            return columns.Any(c => c.Name.Equals(columnName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
