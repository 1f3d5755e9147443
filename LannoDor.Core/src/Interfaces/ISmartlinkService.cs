/*
 * Declares smart link handling: syncing links for one document or many, creating and updating
 * hyperlinks, deleting them one at a time or per document, and cleaning up after documents are
 * deleted.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using LannoDor.Core.ViewModels.Viewer;

namespace LannoDor.Core.Interfaces;

public interface ISmartlinkService
{
	Task Sync(Guid documentId);

	/// <summary>
	/// documentIds defaults to null, so this overload can be called with no arguments.
	/// </summary>
	Task Sync(IEnumerable<Guid>? documentIds = null);

	Task<ParsedHyperlink> CreateHyperlink(ParsedHyperlink hyperlink, Document document);

	Task<ParsedHyperlink> UpdateHyperlink(Guid hyperlinkId, string targetDocumentName);

	Task DeleteSmartlink(Guid hyperlinkId);

	Task DeleteSmartlinks(Guid documentId, IEnumerable<HyperlinkViewModel> hyperlinkViewModels);

	Task CleanUp(Account account, List<Document> deletedDocuments);
}
