/*
 * Records annotation property changes as undo steps. Consecutive changes that share a non-null
 * merge key are folded into the previous step while that step is still the newest one in the
 * history.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class PropertyChangeRecorder : IDisposable
{
    private readonly IAnnotationService _annotationService;
    private readonly AnnotationHistory _history;
    /// <summary>
    /// _lastAction and _lastMergeKey are only replaced together, when a new step is pushed.
    /// </summary>
    private AnnotationPropertyAction _lastAction;
    private string _lastMergeKey;
    private readonly CompositeDisposable _subscriptions = new();

    public PropertyChangeRecorder(IAnnotationService annotationService, AnnotationHistory history)
    {
        _annotationService = annotationService;
        _history = history;

        _subscriptions.Add(annotationService.ObserveAnnotationPropertiesChanged().Subscribe(OnPropertiesChanged));
    }

    private void OnPropertiesChanged(AnnotationPropertyChange change)
    {
        try
        {
            // Changes that are incomplete or have no real difference are ignored.
            if (change?.Before == null || change.After == null || !AnnotationPropertyAction.HasChanges(change))
            {
                return;
            }

            // Annotations still being drawn are not committed yet.
            if (AreAllTemporary(change.After))
            {
                return;
            }

            // A merge needs the same non-null key, the last action still at the top of the
            // history, and TryMerge accepting the change. If any of these fails, a new step is
            // pushed.
            if (change.MergeKey != null && change.MergeKey == _lastMergeKey && _history.IsLatestStep(_lastAction) && _lastAction.TryMerge(change))
            {
                return;
            }

            _lastAction = new AnnotationPropertyAction(_annotationService, change);
            _lastMergeKey = change.MergeKey;
            _history.Push(_lastAction);
        }
        catch (Exception e)
        {
            e.LogException($"{nameof(PropertyChangeRecorder)}.{nameof(OnPropertiesChanged)}: failed to record the {change?.Property} change");
        }
    }

    /// <summary>
    /// An annotation with no loaded view model counts as not temporary, so the change is recorded.
    /// An empty array counts as all temporary and is skipped.
    /// </summary>
    private bool AreAllTemporary(Client.Entities.Annotation[] annotations) =>
        annotations.All(a => _annotationService.FindAnnotation(a.Id)?.IsTemporary ?? false);

    public void Dispose() => _subscriptions.Dispose();
}
