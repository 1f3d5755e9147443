/*
 * Keeps the layers connected to a given layer in step, finds the annotation behind an issue, drops
 * measure groups from memory, and finds annotations whose lines cross a given annotation. The two
 * connected-layer updates share one semaphore and a subject flag. Each waits for the lock, then
 * waits for the flag to read false, sets it true, and resets it and releases the lock in a finally
 * block. The two intersection searches use the same filter and differ only in which annotations
 * they scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.Services
{
    public partial class AnnotationService : IAnnotationService
    {
        /// <summary>
        /// One slot, so only one connected-layer update runs at a time; each holder releases it in
        /// its finally block.
        /// </summary>
        private readonly SemaphoreSlim _connectedLayersLock = new SemaphoreSlim(1, 1);

        public async Task RefreshConnectedLayersStatus(LayerViewModel layer, IEnumerable<Guid> userIds)
        {
            await _connectedLayersLock.WaitAsync();
            // Waits for the first false value from the updating subject, so an update already
            // marked as running elsewhere finishes before this one sets the flag.
            await _updatingConnectedLayersSubject.IsValueFalse().Take(1);

            // Set after the wait and before the try, so the finally block always clears it, even
            // when a step below throws.
            _updatingConnectedLayersSubject.OnNext(true);
            try
            {
                var impactedLayers = new List<Layer>();

                // Each connected layer is given EditAndApprove permission and has the given users
                // removed, then all of them are saved together in one AddOrUpdate call.
                foreach (var l in await GetConnectedLayers(layer.Layer.ConnectedWithLayerId, layer.Layer.ConnectedWithFolderLayerId))
                {
                    l.Permission = LayerPermission.EditAndApprove;
                    InnerRemoveUser(l, userIds);

                    impactedLayers.Add(l);
                }

                await AddOrUpdate(impactedLayers.ToArray(), false, true);
            }
            finally
            {
                _updatingConnectedLayersSubject.OnNext(false);
                _connectedLayersLock.Release();
            }
        }

        public async Task RemoveUserFromConnectedLayers(LayerViewModel layer)
        {
            await _connectedLayersLock.WaitAsync();
            await _updatingConnectedLayersSubject.IsValueFalse().Take(1);

            _updatingConnectedLayersSubject.OnNext(true);
            try
            {
                var layers = await GetConnectedLayers(layer.Layer.ConnectedWithLayerId,
                    layer.Layer.ConnectedWithFolderLayerId);

                // The whole set of connected layers is passed to Remove in one call.
                await Remove(layers.ToArray());
            }
            finally
            {
                _updatingConnectedLayersSubject.OnNext(false);
                _connectedLayersLock.Release();
            }
        }

        public async Task<AnnotationViewModel> FindIssueAnnotation(Guid issueId)
        {
            var db = await GetUserDb();
            var repo = await db.GetRepository<Document>();
            var issueRepo = await db.GetRepository<Issue>();
            var issue = await issueRepo.Find(issueId);
            // A missing issue gives a null DocumentId; when no document comes back, the method
            // returns null rather than searching.
            var document = await repo.Find(issue?.DocumentId);

            if (document == null)
                return null;

            return await FindIssueAnnotationFromRepo(document, issueId);
        }

        public async Task RemoveAnnotationGroupFromMemory(Guid groupId)
        {
            var rs = MeasureGroups;

            // Copies the matching groups into a list first, so the groups are not changed while
            // they are being enumerated.
            var keys = rs
                .Where(g => g.Id == groupId)
                .ToList();

            foreach (var k in keys)
            {
                rs.Remove(k);
            }
        }

        public async Task<AnnotationViewModel[]> GetIntersectingAnnotations(AnnotationViewModel annotation)
        {
            var sourceLines = annotation.GetLines();
            // A layer holds the annotations of one page.
            var annotations = annotation.Layer.Annotations;

            // The bounding box, grown by one unit so boxes that just touch still count, is a cheap
            // first test before lines are compared pairwise; the annotation itself is excluded by
            // Id.
            return annotations
                .Where(a => a.Id != annotation.Id
                            && a.BoundingBox.Inflate(1).Intersects(annotation.BoundingBox)
                            && a.GetLines().Any(l => sourceLines.Any(l.LinesIntersecting)))
                .ToArray();
        }

        public async Task<AnnotationViewModel[]> GetIntersectedByAnnotations(AnnotationViewModel annotation)
        {
            var sourceLines = annotation.GetLines();
            var layer = annotation.Layer;

            // Layers linked to another layer are searched together with the layers connected to
            // the same one.
            var annotations = layer.ConnectedWithLayerId != Guid.Empty
                ? AllLayers.Where(l => l.ConnectedWithLayerId == layer.ConnectedWithLayerId).SelectMany(l => l.Annotations)
                : layer.Annotations;

            // Same filter as GetIntersectingAnnotations, but over the wider set chosen above, so
            // annotations on connected layers can match.
            return annotations
                .Where(a => a.Id != annotation.Id
                            && a.BoundingBox.Inflate(1).Intersects(annotation.BoundingBox)
                            && a.GetLines().Any(l => sourceLines.Any(l.LinesIntersecting)))
                .ToArray();
        }
    }
}
