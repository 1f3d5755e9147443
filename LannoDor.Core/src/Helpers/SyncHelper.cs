/*
 * Pushes locally dirty entities of type T to the server. It reads every entity with IsDirty set,
 * groups them by ProjectId, and sends each project's entities through syncFunction in pages of
 * Constants.Requests.SyncUpPageSize. Only entities whose Id comes back from the server get IsDirty
 * cleared and are saved.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Database;
using LannoDor.Settings;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.Helpers
{
    public static class SyncHelper
    {
        public static async Task SyncUpEntity<T>(
            this IDatabaseConnection db,
            Func<Guid, T[], Task<ServerResult<UpdateResult>>> syncFunction)
            where T : class, IKeyEntity, IProjectRelatedEntity, ISynchronizableEntity, new()
        {
            var repository = await db.GetRepository<T>();

            var elements = await repository.List(e => e.IsDirty).ToArrayAsync();

            if (elements.None())
                return;

            var extractsByProject = elements.GroupBy(e => e.ProjectId);

            foreach (var projectExtracts in extractsByProject)
            {
                var projectId = projectExtracts.Key;
                var localExtracts = projectExtracts.ToArray();
                foreach (var pageExtracts in localExtracts.Split(Constants.Requests.SyncUpPageSize))
                {
                    var ids = pageExtracts.ToArray();
                    var result = await syncFunction(projectId, ids);

                    // A failed page is skipped, and its entities stay dirty for a later run.
                    if (!result.IsSuccessful)
                        continue;

                    var serverIds = result.Payload!.Ids;
                    ids = ids
                        .Where(e => serverIds.Contains(e.Id))
                        .Do(r => r.IsDirty = false)
                        .ToArray();
                    await repository.UpdateAll(ids);
                }
            }
        }
    }
}
