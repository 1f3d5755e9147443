/*
 * Mutable record of a document, an optional root id and a sequence of favorite ids.
 */
using System;
using System.Collections.Generic;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Services.Entities
{
    public class DocumentWithOfflineRoot
    {
        public Document Document { get; set; }
        public Guid? RootId { get; set; }
        public IEnumerable<Guid> Favorites { get; set; }
    }
}
