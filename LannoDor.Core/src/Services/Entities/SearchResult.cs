/*
 * Pairs the folders found by one search with the matching documents from that search.
 */
namespace LannoDor.Core.Services.Entities
{
    using LannoDor.Client.Entities;

    using System.Collections.Generic;

    public class SearchResult
    {
        public IEnumerable<Folder> Folders { get; set; }

        public IEnumerable<DocumentSearchResult> Documents { get; set; }
    }
}
