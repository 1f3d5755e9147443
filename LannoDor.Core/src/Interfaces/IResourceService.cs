/*
 * Supplies shared resources: the timezone list, the web app base URL, and a read shared access
 * signature. It also builds folder and document-viewer web URLs from organization, project and
 * optional parent-folder ids.
 */
using LannoDor.Client.Entities;

namespace LannoDor.Core.Interfaces;

public interface IResourceService
{
	Task<List<Timezone>> GetTimezones();

	Task<string> GetWebAppBaseUrl();

	Task<string> GetSharedAccessSignatureForRead();

	Task<string> GetDocumentViewerWebUrl(Guid orgId, Guid projectId, Guid? parentFolderId, Guid documentId);
	
	Task<string> GetFolderWebUrl(Guid orgId, Guid projectId, Guid? parentFolderId);
}
