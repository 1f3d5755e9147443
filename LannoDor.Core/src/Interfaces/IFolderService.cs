/*
 * Declares folder lookups: simple and full folder fetches, child folders, a path string, and the
 * parent folder ids for a document or a folder id.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LannoDor.Core.Interfaces
{
    public interface IFolderService
    {
        Task<Folder> GetSimpleFolder(Guid id, Account account = null);
        Task<bool> HasFolder(Guid projectId, Guid? folderId);
        Task<Folder[]> GetFolders(Guid projectId);
        Task<Folder[]> GetChildrenFolders(Guid projectId, Guid id);
        /// <summary>
        /// currentRevisionOnly must be passed, but the cancellation token defaults to none.
        /// </summary>
        Task<FolderFull> GetFolder(Guid id, bool currentRevisionOnly, CancellationToken token = default);
        Task<FolderFull> GetFolderForOffline(Guid id);
        Task<string> GetFolderPath(Guid? folderId);
        Task<Guid[]> GetParentFolderStructure(Document document);
        /// <summary>
        /// folderId is nullable, so callers can pass null here directly.
        /// </summary>
        Task<Guid[]> GetParentFolderStructure(Guid? folderId);
    }
}
