/*
 * Turns user deletions reported by the annotation service into undo steps on the shared annotation
 * history, one step per notification. Disposing it ends both subscriptions.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class DeletionRecorder : IDisposable
{
    private readonly IAnnotationService _annotationService;
    private readonly AnnotationHistory _history;
    private readonly CompositeDisposable _subscriptions = new();

    public DeletionRecorder(IAnnotationService annotationService, AnnotationHistory history)
    {
        _annotationService = annotationService;
        _history = history;

        // Subscriptions live in one CompositeDisposable so Dispose removes them together.
        _subscriptions.Add(annotationService.ObserveAnnotationsDeletedByUser().Subscribe(OnAnnotationsDeleted));
        _subscriptions.Add(annotationService.ObserveAnnotationGroupDeletedByUser().Subscribe(OnAnnotationGroupDeleted));
    }

    private void OnAnnotationsDeleted(Annotation[] deleted)
    {
        try
        {
            // Count, issue and measure annotations are filtered out. If every deleted annotation
            // is filtered out, nothing is pushed.
            Annotation[] deletions = deleted.Safe().Where(CanUndoDeletionOf).ToArray();
            if (deletions.Any())
            {
                _history.Push(new AnnotationDeleteAction(_annotationService, deletions));
            }
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, so a failed recording never reaches the
            // observable that raised the notification.
            e.LogException($"{nameof(DeletionRecorder)}.{nameof(OnAnnotationsDeleted)}: failed to record the deletion");
        }
    }

    private static bool CanUndoDeletionOf(Annotation annotation) =>
        annotation.AnnotationType != AnnotationType.Count &&
        annotation.AnnotationType != AnnotationType.Issue &&
        annotation.AnnotationType != AnnotationType.Measure;

    private void OnAnnotationGroupDeleted(AnnotationGroupDeletion deletion)
    {
        try
        {
            // Group deletions are pushed without any type filtering.
            _history.Push(new AnnotationGroupDeleteAction(_annotationService, deletion));
        }
        catch (Exception e)
        {
            e.LogException($"{nameof(DeletionRecorder)}.{nameof(OnAnnotationGroupDeleted)}: failed to record the deletion");
        }
    }

    public void Dispose() => _subscriptions.Dispose();
}
