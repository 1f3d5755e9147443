/*
 * Color-picker popover for the viewer: it shows the calling viewer's SelectedColor as the current
 * color. When a color is picked, it sets that color on the viewer and runs the viewer's
 * ToggleSelectColor command. When the view disappears, it tells the viewer the picker is hidden.
 */
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Interfaces;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class SelectAnnotationColorViewModel : BaseColorSelectorViewModel<BaseViewerViewModel>
{
    public static string StaticContext = "SelectAnnotationColorViewModel";
    
    public override string Context => StaticContext;

    public SelectAnnotationColorViewModel(
        IFeatureService featureService,
        IRecentColorsService recentColorsService) : base(featureService, recentColorsService)
    {
    }

    public Point? Location { get; set; }

    protected override Color? CurrentColor => CallingViewModel?.SelectedColor;

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Location is read from the "location" navigation entry and deserialized as a Point.
        Location = parameter.Get("location", location => location.Deserialize<Point>());
    }

    public override void ViewDisappearing()
    {
        base.ViewDisappearing();
        CallingViewModel!.SetSelectColorViewHidden();
    }

    protected override void OnColorSelected(Color color)
    {
        CallingViewModel!.SetSelectedColor(color);
        CallingViewModel.ToggleSelectColor.Execute();
    }
}
