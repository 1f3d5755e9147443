/*
 * Watches hyperlink edits from the annotation service and pushes a HyperlinkEditAction for each
 * edit that really changed something. Disposing it ends the subscription.
 */
using System;
using System.Reactive.Disposables;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class HyperlinkEditRecorder : IDisposable
{
    private readonly IAnnotationService _annotationService;
    private readonly IMvxMessenger _messenger;
    private readonly AnnotationHistory _history;
    private readonly CompositeDisposable _subscriptions = new();

    public HyperlinkEditRecorder(IAnnotationService annotationService, IMvxMessenger messenger, AnnotationHistory history)
    {
        _annotationService = annotationService;
        _messenger = messenger;
        _history = history;

        _subscriptions.Add(annotationService.ObserveHyperlinkEdited().Subscribe(OnHyperlinkEdited));
    }

    private void OnHyperlinkEdited(AnnotationEdit edit)
    {
        try
        {
            // Because && binds tighter than ||, the edit is skipped when either snapshot is null
            // or when both the text and the data are unchanged. A change to just one of them is
            // still recorded.
            if (edit?.Before == null || edit.After == null || edit.Before.Text == edit.After.Text && edit.Before.Data == edit.After.Data)
            {
                return;
            }

            _history.Push(new HyperlinkEditAction(_annotationService, _messenger, edit.Before, edit.After));
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown.
            e.LogException($"{nameof(HyperlinkEditRecorder)}.{nameof(OnHyperlinkEdited)}: failed to record the edit");
        }
    }

    public void Dispose() => _subscriptions.Dispose();
}
