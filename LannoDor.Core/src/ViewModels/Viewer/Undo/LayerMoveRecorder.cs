/*
 * Turns each batch of saved layer moves into one AnnotationEditAction whose before and after
 * arrays are index-aligned. The before snapshot is the annotation's current state with its layer
 * set back to the previous layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Client;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class LayerMoveRecorder : IDisposable
{
    private readonly IAnnotationService _annotationService;
    private readonly IWorkflowService _workflowService;
    private readonly AnnotationHistory _history;
    private readonly CompositeDisposable _subscriptions = new();

    public LayerMoveRecorder(IAnnotationService annotationService, IWorkflowService workflowService, AnnotationHistory history)
    {
        _annotationService = annotationService;
        _workflowService = workflowService;
        _history = history;

        _subscriptions.Add(annotationService.ObserveLayerMovesSaved().Subscribe(OnLayerMovesSaved));
    }

    private void OnLayerMovesSaved(AnnotationLayerMove[] moves)
    {
        try
        {
            List<Annotation> before = [];
            List<Annotation> after = [];

            // A null batch is handled through Safe, and only annotations that pass IsRecorded are
            // snapshotted.
            foreach (AnnotationLayerMove move in moves.Safe().Where(m => IsRecorded(m.Annotation)))
            {
                Annotation snapshot = move.Annotation.ToAnnotation();
                // Only the layer is rolled back, so undoing restores the previous layer and leaves
                // the rest of the annotation's current state in place.
                snapshot.LayerId = move.PreviousLayerId;
                before.Add(snapshot);
                after.Add(move.Annotation.ToAnnotation());
            }

            // Nothing is pushed when every move was filtered out.
            if (before.Any())
            {
                _history.Push(new AnnotationEditAction(_annotationService, _workflowService, before.ToArray(), after.ToArray()));
            }
        }
        catch (Exception e)
        {
            e.LogException($"{nameof(LayerMoveRecorder)}.{nameof(OnLayerMovesSaved)}: failed to record the layer move");
        }
    }

    /// <summary>
    /// Measures, counts, issues, workflow pins and temporary annotations never get a layer-move
    /// undo step.
    /// </summary>
    private static bool IsRecorded(AnnotationViewModel annotation) =>
        !annotation.IsMeasure &&
        !annotation.IsCount &&
        !annotation.IsIssue &&
        !annotation.IsWorkflowPin &&
        !annotation.IsTemporary;

    public void Dispose() => _subscriptions.Dispose();
}
