using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.Viewer.Undo
{
    /// <summary>
    /// Records annotation creation. A figure is created unsaved and saved first after its points are
    /// known: the added event and the save event mark it and close the entry together.
    /// </summary>
    public class CreationRecorder : IDisposable
    {
        /// <summary>
        /// The annotation types whose creation is recorded.
        /// </summary>
        private static readonly HashSet<AnnotationType> RecordedTypes = new HashSet<AnnotationType>
        {
            AnnotationType.SelectableGuideline,
            AnnotationType.StaticMeasurePath, AnnotationType.StaticMeasureLine, AnnotationType.StaticMeasureArea,
            AnnotationType.DynamicMeasurePath, AnnotationType.DynamicMeasureLine, AnnotationType.DynamicMeasureArea,
            AnnotationType.StaticLayerMeasurePath, AnnotationType.DynamicLayerMeasurePath,
            AnnotationType.Rectangle, AnnotationType.Circle, AnnotationType.Arrow, AnnotationType.Ellipse, AnnotationType.Triangle, AnnotationType.Star,
            AnnotationType.Cross, AnnotationType.Pin, AnnotationType.GuidedPin,
            AnnotationType.StaticPolygon, AnnotationType.StaticLine, AnnotationType.DynamicLine
        };

        private readonly IAnnotationService _annotationService;
        private readonly AnnotationHistory _history;
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// Added but not yet known to the database: the save of them is matched against the ids.
        /// </summary>
        private readonly HashSet<Guid> _unsavedIds = new HashSet<Guid>();

        public CreationRecorder(IAnnotationService annotationService, AnnotationHistory history)
        {
            _annotationService = annotationService;
            _history = history;

            _subscriptions.Add(annotationService.ObserveAnnotationAdded().Subscribe(OnAnnotationAdded));
            _subscriptions.Add(annotationService.ObserveAnnotationsSaved().Subscribe(OnAnnotationsSaved));
            // A finished stroke, so only now an entry to remove.
            _subscriptions.Add(annotationService.ObservePencilStrokeDrawn().Subscribe(OnPencilStrokeDrawn));
            _subscriptions.Add(annotationService.ObserveAnnotationsPasted().Subscribe(OnAnnotationsPasted));
        }

        /// <summary>
        /// A paste that put figures in: the entry removes them and places them again when redone. A
        /// paste that added nothing - everything failed or was skipped - gets no entry, or Undo/Redo
        /// would do nothing.
        /// </summary>
        private void OnAnnotationsPasted(AnnotationViewModel[] pasted)
        {
            // Each handler catches and logs, so a recording failure never breaks the event stream
            // or the user's action.
            try
            {
                // Issues are not recorded.
                var created = pasted.Safe().Where(a => !a.IsIssue).ToArray();
                if (created.Any())
                {
                    _history.Push(new AnnotationCreateAction(_annotationService, created));
                }
            }
            catch (Exception ex)
            {
                ex.LogException($"{nameof(CreationRecorder)}.{nameof(OnAnnotationsPasted)}: failed to record the paste");
            }
        }

        private void OnPencilStrokeDrawn(AnnotationViewModel[] stroke)
        {
            try
            {
                // An empty or null stroke gets no entry, so undo never lands on a step that does
                // nothing.
                if (stroke.Safe().Any())
                {
                    _history.Push(new PencilStrokeAction(_annotationService, stroke));
                }
            }
            catch (Exception ex)
            {
                ex.LogException($"{nameof(CreationRecorder)}.{nameof(OnPencilStrokeDrawn)}: failed to record the stroke");
            }
        }

        private void OnAnnotationAdded(AnnotationViewModel annotation)
        {
            try
            {
                // A saved copy references the stored copy, a guideline issue joins its guideline's save,
                // and an issue added because its measure was saved is never saved itself: all leave a
                // pending id without a saved event of its own.
                _unsavedIds.RemoveWhere(id => _annotationService.FindAnnotation(id) == null);

                // Only the listed types are tracked; others, issues and free text included, never
                // start a creation entry.
                if (annotation != null && RecordedTypes.Contains(annotation.AnnotationType))
                {
                    _unsavedIds.Add(annotation.Id);
                }
            }
            catch (Exception ex)
            {
                ex.LogException($"{nameof(CreationRecorder)}.{nameof(OnAnnotationAdded)}: failed to track the added annotation");
            }
        }

        private void OnAnnotationsSaved(Annotation[] annotations)
        {
            try
            {
                var created = new List<Annotation>();
                foreach (var saved in annotations.Safe().Where(a => a.IsActive))
                {
                    // Remove both tests and clears the id, so a later save of the same figure - an
                    // edit - does not record a second creation.
                    if (_unsavedIds.Remove(saved.Id))
                    {
                        created.Add(saved);
                    }
                }

                // Annotations saved together make one entry, so one undo removes them all.
                if (created.Any())
                {
                    // The snapshots are the saved annotations themselves: they are not edited afterwards,
                    // and undo re-saves a copy when used.
                    _history.Push(new AnnotationCreateAction(_annotationService, created.ToArray()));
                }
            }
            catch (Exception ex)
            {
                ex.LogException($"{nameof(CreationRecorder)}.{nameof(OnAnnotationsSaved)}: failed to record the creation");
            }
        }

        public void Dispose() => _subscriptions.Dispose();
    }
}
