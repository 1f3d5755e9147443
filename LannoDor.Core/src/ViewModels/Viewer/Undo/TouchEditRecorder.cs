/*
 * Pairs the start and the save of a touch edit. On start it snapshots the touched annotations, and
 * on save it compares them with their new state. Only annotations whose path, rotation or layer
 * changed become one AnnotationEditAction with index-aligned before and after arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class TouchEditRecorder : IDisposable
{
    private readonly IAnnotationService _annotationService;
    private readonly IWorkflowService _workflowService;
    private readonly AnnotationHistory _history;
    private readonly Func<bool> _isDrawing;
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Holds the snapshots from the latest start until the next save consumes them.
    /// </summary>
    private Annotation[] _snapshotsAtStart = [];

    public TouchEditRecorder(IAnnotationService annotationService, IWorkflowService workflowService, AnnotationHistory history, Func<bool> isDrawing)
    {
        _annotationService = annotationService;
        _workflowService = workflowService;
        _history = history;
        _isDrawing = isDrawing;

        _subscriptions.Add(annotationService.ObserveTouchEditStarted().Subscribe(OnTouchEditStarted));
        _subscriptions.Add(annotationService.ObserveTouchEditSaved().Subscribe(OnTouchEditSaved));
    }

    private void OnTouchEditStarted(AnnotationViewModel[] annotations)
    {
        try
        {
            // No snapshots are taken while drawing, so the save that follows records nothing.
            _snapshotsAtStart = _isDrawing()
                ? []
                : annotations.Safe().Where(IsRecorded).Select(a => a.ToAnnotation()).ToArray();
        }
        catch (Exception e)
        {
            // Resetting on failure stops the following save from comparing against stale
            // snapshots.
            _snapshotsAtStart = [];
            e.LogException($"{nameof(TouchEditRecorder)}.{nameof(OnTouchEditStarted)}: failed to snapshot the touched annotations");
        }
    }

    private void OnTouchEditSaved(AnnotationViewModel[] annotations)
    {
        Annotation[] snapshots = _snapshotsAtStart;
        // Cleared before the work starts, so every start is used at most once. A save with no
        // fresh start records nothing, even when the processing below throws.
        _snapshotsAtStart = [];

        try
        {
            IEnumerable<AnnotationViewModel> edited = annotations.Safe();

            List<Annotation> before = [];
            List<Annotation> after = [];

            foreach (Annotation snapshot in snapshots)
            {
                Annotation afterSnapshot = edited.FirstOrDefault(a => a.Id == snapshot.Id)?.ToAnnotation();
                // Annotations that are missing from the save, or whose shape did not change, are
                // left out. For example, a recolor alone is not recorded here.
                if (afterSnapshot == null || !HasShapeChanged(snapshot, afterSnapshot))
                {
                    continue;
                }

                before.Add(snapshot);
                after.Add(afterSnapshot);
            }

            if (before.Any())
            {
                _history.Push(new AnnotationEditAction(_annotationService, _workflowService, before.ToArray(), after.ToArray()));
            }
        }
        catch (Exception e)
        {
            e.LogException($"{nameof(TouchEditRecorder)}.{nameof(OnTouchEditSaved)}: failed to record the touch edit");
        }
    }

    /// <summary>
    /// Only geometry and layer count as a change for this recorder.
    /// </summary>
    private static bool HasShapeChanged(Annotation before, Annotation after) =>
        before.Path != after.Path ||
        before.Rotation != after.Rotation ||
        before.LayerId != after.LayerId;

    /// <summary>
    /// Measures and temporary annotations are never snapshotted.
    /// </summary>
    private static bool IsRecorded(AnnotationViewModel annotation) =>
        annotation.AnnotationType != AnnotationType.Measure &&
        !annotation.IsTemporary;

    public void Dispose() => _subscriptions.Dispose();
}
