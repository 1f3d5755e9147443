/*
 * Holds one hash string per email, the email being the primary key.
 */
using SQLite;

namespace LannoDor.Database.Entities
{
    public class PasswordHash
    {
        [PrimaryKey]
        public string Email { get; set; }

        public string Hash { get; set; }
    }
}
