/*
 * Both overloads return an already completed task without doing any work and without using their
 * arguments.
 */
using LannoDor.Client.Entities;
using System.Reactive;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public class ThumbnailSyncService
    {
        public Task EagerlyDownloadThumbnails(Guid projectId)
        {
            return Task.FromResult(default(Unit));
        }

        public Task EagerlyDownloadThumbnails(Guid projectId, IEnumerable<Document> docs)
        {
            return Task.FromResult(default(Unit));
        }
    }
}
