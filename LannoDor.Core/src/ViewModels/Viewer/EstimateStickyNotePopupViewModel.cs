/*
 * Shows a SmartPath sticky note's text as Body under a localized title. Missing text becomes an
 * empty string, so Body is never null after Load.
 */
using MvvmCross;

using LannoDor.Core.Interfaces;
using LannoDor.Client.Entities.SmartPath;


namespace LannoDor.Core.ViewModels.Viewer;

public class EstimateStickyNotePopupViewModel : BaseEstimateAnnotationPopupViewModel
{
    public EstimateStickyNotePopupViewModel(IAnnotationService annotationService)
        : base(annotationService)
    {
    }

    public string Body { get; private set; }

    protected override SmartPathAnnotationType NotationType => SmartPathAnnotationType.StickyNote;

    protected override void Load(Editor.SmartPathAnnotationViewModel annotation)
    {
        Title = Localize("smartpath_sticky_note_popup_title");
        Body = annotation.SmartPathAnnotation.Text ?? string.Empty;
    }
}
