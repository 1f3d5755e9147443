/*
 * Stores the inherited client signature data locally, one row per project, using ProjectId as the
 * primary key.
 */
using System;
using LannoDor.Client.Entities;
using SQLite;

namespace LannoDor.Database.Entities
{
    public class SharedAccessSignature : Client.Entities.SharedAccessSignature, IProjectRelatedEntity
    {
        [PrimaryKey]   
        public Guid ProjectId { get; set; }
    }
}
