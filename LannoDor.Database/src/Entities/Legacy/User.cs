/*
 * Older user table holding only an id key and a plain email.
 */
using System;
using SQLite;

namespace LannoDor.Database.Entities.Legacy
{
    internal class User
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public string Email { get; set; }
    }
}
