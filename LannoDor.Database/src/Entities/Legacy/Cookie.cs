/*
 * Older cookie table shape: name as key and the header stored unencrypted.
 */
using SQLite;

namespace LannoDor.Database.Entities.Legacy
{
    internal class Cookie
    {
        [PrimaryKey]
        public string Name { get; set; }

        public string CookieHeader { get; set; }
    }
}
