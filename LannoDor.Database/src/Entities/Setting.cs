/*
 * Key-value settings table: one string value for each unique string key.
 */
using SQLite;

namespace LannoDor.Database.Entities
{
    public class Setting
    {
        [PrimaryKey]
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
