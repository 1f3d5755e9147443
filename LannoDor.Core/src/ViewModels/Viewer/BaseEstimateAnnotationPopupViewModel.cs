/*
 * Base for popups showing one smart path annotation. Prepare reads the annotation id from the
 * navigation model, and that id also becomes Context, which the base close handling uses.
 * Initialize looks the annotation up and hands it to Load only when it is a smart path annotation
 * whose type matches NotationType; otherwise Load is never called and Title keeps whatever value
 * it had.
 */
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.Viewer;

public abstract class BaseEstimateAnnotationPopupViewModel : BaseClosablePopupViewModel
{
    private readonly IAnnotationService _annotationService;
    private Guid _annotationId;

    protected abstract SmartPathAnnotationType NotationType { get; }

    protected BaseEstimateAnnotationPopupViewModel(IAnnotationService annotationService)
    {
        _annotationService = annotationService;
    }

    public string Title { get; protected set; }

    public override string Context => _annotationId.ToString();

    public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
    {
        _annotationId = parameter.Get("annotationId", id => id.SafeToGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        var annotation = _annotationService.FindAnnotation(_annotationId);

        if (annotation is SmartPathAnnotationViewModel { SmartPathAnnotation.SmartPathAnnotationType: var type } &&
            type == NotationType)
        {
            Load((SmartPathAnnotationViewModel)annotation);
        }
    }

    protected abstract void Load(SmartPathAnnotationViewModel annotation);
}
