/*
 * Wraps a document found by a search. By default the match counts as being in the name and
 * ContentMatches is null; only MatchIsInName can change later.
 */
using System.Collections.Generic;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SheetText;

namespace LannoDor.Core.Services.Entities
{
    public class DocumentSearchResult
    {
        public DocumentSearchResult(Document document, bool matchIsInName = true, IEnumerable<SheetTextWithKeyword> contentMatches = null)
        {
            Document = document;
            MatchIsInName = matchIsInName;
            ContentMatches = contentMatches;
        }

        public Document Document { get; }

        public bool MatchIsInName { get; set; }

        public IEnumerable<SheetTextWithKeyword> ContentMatches { get; }
    }
}
