/*
 * Turns a document's stored hyperlinks into parsed entries and resolves which document a hyperlink
 * points to. GetSmartlinks syncs smartlink and hyperlink data for the document, then reads from
 * the current account's user database. It reads the document's hyperlinks and the current
 * revisions in the same project and parent folder. It then builds one parsed entry per hyperlink
 * in parallel, honouring the cancellation token between steps. ParseDocumentTargetForHyperlink
 * returns a target document id, either from an explicit target id or by looking up a name in a
 * folder.
 */
using System.Collections.Concurrent;
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Database;

namespace LannoDor.Core.Services;

public class MatchCalloutsService : IMatchCalloutsService
{
    private readonly AccountService _accountService;
    private readonly IDatabaseService _db;
    private readonly DocumentService _documentService;
    private readonly HyperlinkService _hyperlinkService;
    private readonly ISmartlinkService _smartlinkService;

    public MatchCalloutsService(
        AccountService accountService,
        IDatabaseService databaseService,
        DocumentService documentService,
        HyperlinkService hyperlinkService,
        ISmartlinkService smartlinkService)
    {
        _documentService = documentService;
        _db = databaseService;
        _accountService = accountService;
        _hyperlinkService = hyperlinkService;
        _smartlinkService = smartlinkService;
    }

    public async Task<IList<ParsedHyperlink?>> GetSmartlinks(Document document, CancellationToken token)
    {
        // A scale factor handed unchanged to every HyperlinkHelper.Build call.
        int scale = 2;

        // Both syncs finish before the local repositories are read, so the reads see synced data;
        // the token is only checked after them, so it does not interrupt the syncs.
        await _smartlinkService.Sync(document.Id);
        await _hyperlinkService.Sync(document.Id);
        token.ThrowIfCancellationRequested();

        IDatabaseConnection userDb = await _db.GetUserDatabase(_accountService.Account!, true);
        IRepository<Hyperlink> hyperlinkRepo = await userDb.GetRepository<Hyperlink>();
        IRepository<Document> documentRepo = await userDb.GetRepository<Document>();

        token.ThrowIfCancellationRequested();
        List<Hyperlink> fetchedHyperlinks =
            await hyperlinkRepo.List(x => x.DocumentId == document.Id);

        token.ThrowIfCancellationRequested();
        // Build is given only current revisions that share the source document's project and
        // parent folder as possible targets.
        List<Document> allDocumentsInSearchableArea =
            await documentRepo.List(x => x.ProjectId == document.ProjectId &&
                                         x.ParentFolderId == document.ParentFolderId &&
                                         x.IsCurrentRevision);

        token.ThrowIfCancellationRequested();
        // A ConcurrentBag lets parallel bodies add at the same time; the result order need not
        // follow fetchedHyperlinks, and null results from Build are kept.
        var hyperLinks = new ConcurrentBag<ParsedHyperlink?>();
        Parallel.ForEach(fetchedHyperlinks, (fetchedHyperlink, state) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                ParsedHyperlink? orphan = HyperlinkHelper.Build(fetchedHyperlink, document,
                    allDocumentsInSearchableArea, scale);
                hyperLinks.Add(orphan);
            }
            catch (Exception ex) when (ex is OperationCanceledException)
            {
                state.Stop();
            }
        });

        token.ThrowIfCancellationRequested();
        return hyperLinks.ToArray();
    }

    public async Task<Guid?> ParseDocumentTargetForHyperlink(Guid projectId, HyperlinkInfo hyperlinkInfo)
    {
        // An explicit target id wins: the result is the current revision of that document, or null
        // if none is found, and the name and folder are ignored.
        if (hyperlinkInfo.TargetDocumentId is not null)
        {
            Document? hyperlinkTargetDocument =
                await _documentService.FindCurrentRevision((Guid)hyperlinkInfo.TargetDocumentId);
            return hyperlinkTargetDocument?.Id;
        }

        IDatabaseConnection userDb =
            await _db.GetUserDatabase(_accountService.Account!, true);
        IRepository<Document> documentRepo = await userDb.GetRepository<Document>();
        // Otherwise this matches the exact name within the hyperlink's folder of the project,
        // current revisions only, and takes the first match if several exist.
        Document? document = await
            documentRepo.AsQueryable().Where(x => x.ProjectId == projectId &&
                                                  x.ParentFolderId == hyperlinkInfo.FolderId &&
                                                  x.Name == hyperlinkInfo.TargetDocumentName &&
                                                  x.IsCurrentRevision).FirstOrDefaultAsync();

        return document?.Id;
    }
}
