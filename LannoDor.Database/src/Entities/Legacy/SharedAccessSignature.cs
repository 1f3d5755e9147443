/*
 * Older table holding one token string for each project id, which is its key.
 */
using System;
using SQLite;

namespace LannoDor.Database.Entities.Legacy
{
    internal class SharedAccessSignature
    {
        [PrimaryKey]   
        public Guid ProjectId { get; set; }
       
        public string Token { get; set; }
    }
}
