/*
 * Color-picker popover for a measure group item: it shows the item's Color, and a pick runs the
 * item's ChangeColorCommand with that color and then its ToggleColorCommand.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class SelectMeasureGroupColorViewModel : BaseColorSelectorViewModel<MeasureGroupItemViewModel>
{
    public static string StaticContext = "SelectMeasureGroupColorViewModel";
    
    /// <summary>
    /// Context is settable here and starts as StaticContext.
    /// </summary>
    public override string Context { get; set; } = StaticContext;

    public SelectMeasureGroupColorViewModel(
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
    /// The item's ColorSelectorVisible flag is reset to false once the base disappearing logic has
    /// run.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        CallingViewModel.ColorSelectorVisible = false;
    }
}
