/*
 * Color-picker popover for a count item: it shows the item's Color, and a pick runs the item's
 * ChangeColorCommand with that color and then its ToggleColorCommand.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class SelectCountColorViewModel : BaseColorSelectorViewModel<CountItemViewModel>
{
    public static string StaticContext = "SelectCountColorViewModel";
    
    public override string Context { get; set; } = StaticContext;

    public SelectCountColorViewModel(
        IFeatureService featureService,
        IRecentColorsService recentColorsService) : base(featureService, recentColorsService)
    {
    }

    protected override Color? CurrentColor => CallingViewModel?.Color;

    protected override void OnColorSelected(Color color)
    {
        CallingViewModel.ChangeColorCommand.ExecuteIfPossible(color);
        CallingViewModel.ToggleColorCommand.ExecuteIfPossible();
    }
    
    /// <summary>
    /// The base handling runs first, then the item's ColorSelectorVisible flag is set back to
    /// false.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        CallingViewModel.ColorSelectorVisible = false;
    }
}
