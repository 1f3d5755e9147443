/*
 * Undo step for a hyperlink edit that restores the text and data of a before or after snapshot.
 * The annotation is written either directly in storage or through its live view model.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Helpers;

namespace LannoDor.Core.ViewModels.Viewer.Undo;

public class HyperlinkEditAction : IUndoableAction
{
    private readonly IAnnotationService _annotationService;
    private readonly IMvxMessenger _messenger;
    private readonly Annotation _before;
    private readonly Annotation _after;

    public HyperlinkEditAction(IAnnotationService annotationService, IMvxMessenger messenger, Annotation before, Annotation after)
    {
        _annotationService = annotationService;
        _messenger = messenger;
        _before = before;
        _after = after;
    }

    /// <summary>
    /// Reports only the type of the before snapshot.
    /// </summary>
    public IReadOnlyCollection<AnnotationType> AnnotationTypes => new[] { _before.AnnotationType };

    public Task<bool> Undo() => Restore(_before);

    public Task<bool> Redo() => Restore(_after);

    private async Task<bool> Restore(Annotation snapshot)
    {
        Annotation stored = await _annotationService.GetAnnotation(snapshot.Id);
        // A missing or inactive stored annotation makes the step fail and return false, without
        // changing anything.
        if (stored == null || !stored.IsActive)
        {
            return false;
        }

        AnnotationViewModel hyperlink = _annotationService.FindAnnotation(snapshot.Id);
        // When no view model is loaded for the annotation, the stored entity itself is updated,
        // and no HyperlinkUpdated message is sent.
        if (hyperlink == null)
        {
            stored.Text = snapshot.Text;
            stored.Data = snapshot.Data;
            await _annotationService.AddOrUpdate(new[] { stored });
            return true;
        }

        // Null or unparsable data falls back to a default HyperlinkInfo. A target document id is
        // kept only for document links and is cleared for every other link type.
        HyperlinkInfo hyperlinkInfo = LannoDorMvxJsonConverter.Deserialize<HyperlinkInfo>(snapshot.Data ?? string.Empty) ?? new HyperlinkInfo();
        hyperlink.Text = snapshot.Text;
        hyperlink.HyperlinkInfo = hyperlinkInfo;
        hyperlink.HyperlinkTargetDocumentId = hyperlinkInfo.Type == HyperlinkInfoType.Document
            ? hyperlinkInfo.TargetDocumentId
            : null;

        await _annotationService.AddOrUpdate(new[] { hyperlink.ToAnnotation() });
        // Published after saving, so listeners read the already persisted state.
        _messenger.Publish(new HyperlinkUpdated(this, hyperlink));
        return true;
    }
}
