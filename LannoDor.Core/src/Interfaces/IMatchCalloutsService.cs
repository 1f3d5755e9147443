/*
 * Declares callout matching: reading parsed hyperlinks out of a document with cancellation, and
 * resolving a hyperlink's target in a project to a document id, which can be null.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IMatchCalloutsService
    {
        Task<IList<ParsedHyperlink>> GetSmartlinks(Document document, CancellationToken token);
        Task<Guid?> ParseDocumentTargetForHyperlink(Guid projectId, HyperlinkInfo hyperlinkInfo);
    }
}
