using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Undo
{
    /// <summary>
    /// Removes annotations (soft delete) and restores removed ones. Used by the deletion, the layer
    /// deletion and their undoing; the same code runs for the edit and for the undo and redo.
    /// </summary>
    public static class AnnotationRemoval
    {
        /// <summary>
        /// Removes the annotations and returns the removed ones as they existed before the removal.
        /// </summary>
        /// <param name="annotationIds">The annotations to remove, including their members (layer, measure, guideline).</param>
        public static async Task<Annotation[]> Remove(IAnnotationService annotationService, System.Guid[] annotationIds)
        {
            var removed = new System.Collections.Generic.List<Annotation>();
            var loaded = new System.Collections.Generic.List<AnnotationViewModel>();
            var notLoaded = new System.Collections.Generic.List<Annotation>();
            // Only active rows are removed, so ids that are already removed or unknown are left
            // out of the result and the undo will not revive them.
            foreach (var stored in (await annotationService.GetAnnotations(annotationIds)).Where(a => a.IsActive))
            {
                var annotation = annotationService.FindAnnotation(stored.Id);
                if (annotation == null)
                {
                    removed.Add(stored);
                    notLoaded.Add(stored);
                }
                else
                {
                    // The snapshot is taken from the loaded copy, which may hold edits not yet
                    // written to the row.
                    removed.Add(annotation.ToAnnotation());
                    loaded.Add(annotation);
                }
            }

            // Annotations not in memory are removed in the database only.
            if (notLoaded.Any())
            {
                await annotationService.Remove(notLoaded.ToArray(), false);
            }

            if (loaded.Any())
            {
                // Loaded annotations that bypass saving are not written by the in-memory removal, so they
                // are removed in the database as well.
                var unsaved = removed.Where(s => loaded.Any(a => a.Id == s.Id && a.BypassSave)).ToArray();

                // Unselected before removal so the selection never points at a removed figure.
                annotationService.UnselectAnnotations(loaded);
                annotationService.RemoveAnnotation(loaded, true);
                if (unsaved.Any())
                {
                    await annotationService.Remove(unsaved, false);
                }

                // The text accessory edits the current annotation; close it when that annotation is removed.
                if (loaded.Any(a => a.Id == annotationService.CurrentAnnotationInAccessory?.Id))
                {
                    annotationService.DismissTextAccessory();
                }
            }

            // The returned snapshots are what Restore takes to undo this removal.
            return removed.ToArray();
        }

        /// <summary>
        /// Restores annotations that exist in the database but are not in memory (undo of a deletion).
        /// Snapshots whose layer is not active or whose group is missing are skipped. Returns false when
        /// there is nothing to restore.
        /// </summary>
        public static async Task<bool> Restore(IAnnotationService annotationService, Annotation[] snapshots)
        {
            // Layer check first: a snapshot whose layer has since been deleted cannot come back.
            var activeLayerIds = await annotationService.GetActiveLayerIds(snapshots.Select(s => s.LayerId));
            var missing = snapshots
                .Where(s => annotationService.FindAnnotation(s.Id) == null && activeLayerIds.Contains(s.LayerId) && !annotationService.IsGroupMissing(s))
                .ToArray();
            if (!missing.Any())
            {
                return false;
            }

            foreach (var snapshot in missing)
            {
                // The snapshot itself is changed and saved, so the same array can be removed and
                // restored again across undo and redo.
                snapshot.IsActive = true;
                annotationService.TryRestoreAnnotationInLayer(snapshot);
            }

            await annotationService.AddOrUpdate(missing, skipSyncUp: true);
            return true;
        }
    }
}
