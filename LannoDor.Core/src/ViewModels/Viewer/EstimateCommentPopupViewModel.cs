/*
 * Shows a SmartPath comment annotation as a thread. Load sets the localized title and fills
 * Comments with the entries parsed from the annotation's text.
 */
using MvvmCross;

using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.SmartPath;
using LannoDor.Core.ViewModels.Shared;
using LannoDor.Client.Entities.SmartPath;


using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer;

public class EstimateCommentPopupViewModel : BaseEstimateAnnotationPopupViewModel
{
    public ObservableList<CommentItemViewModel> Comments { get; } = new();

    public EstimateCommentPopupViewModel(IAnnotationService annotationService)
        : base(annotationService)
    {
    }

    protected override SmartPathAnnotationType NotationType => SmartPathAnnotationType.Comment;

    protected override void Load(Editor.SmartPathAnnotationViewModel annotation)
    {
        Title = Localize("smartpath_comment_popup_title");
        // ReplaceAll swaps out the whole list, so a repeated Load does not add duplicate entries.
        Comments.ReplaceAll(SmartPathCommentThread.Parse(annotation.SmartPathAnnotation.Text));
    }
}
