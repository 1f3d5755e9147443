/*
 * Declares attachment handling by id and project: saving a picked file, downloading to a path or
 * into a caller-supplied Stream, and uploading pending items.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Interfaces
{
    public interface IAttachmentService
    {
        Task SaveAttachment(Guid id, Guid projectId, SelectFileResult file);
        Task DownloadAttachment(Guid id, Guid projectId, string targetPath);
        Task DownloadAttachment(Guid id, Guid projectId, string filename, Stream target);
        Task UploadPendings();
    }
}
