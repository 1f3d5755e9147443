/*
 * Keeps settings for each document in SQLite, keyed by document id, with the hidden layer ids held
 * in one string column.
 */
using System;
using LannoDor.Client.Entities;
using SQLite;

namespace LannoDor.Database.Entities
{
    public class DocumentSetting : IDocumentRelatedEntity
    {
        [PrimaryKey]
        public Guid DocumentId { get; set; }

        public string HiddenLayerIds { get; set; }
    }
}
