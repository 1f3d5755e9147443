/*
 * Color-picker popover for the comparer view that serves either its background or its foreground
 * custom color. Prepare picks which one from the "isBackground" navigation entry, and both
 * CurrentColor and OnColorSelected branch on that flag.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class SelectCompareColorViewModel : BaseColorSelectorViewModel<ComparerViewViewModel>
{
    public static string StaticContext = "SelectCompareColorViewModel";
    
    /// <summary>
    /// Set only in Prepare, so Prepare must run before the picker reads or writes a color; false
    /// means the foreground color is used.
    /// </summary>
    private bool _isBackground;

    public override string Context => StaticContext;

    public SelectCompareColorViewModel(
        IFeatureService featureService,
        IRecentColorsService recentColorsService) : base(featureService, recentColorsService)
    {
    }

    protected override Color? CurrentColor => _isBackground ? CallingViewModel?.BackgroundCustomColor : CallingViewModel?.ForegroundCustomColor;

    public override void Prepare(LegacyNavigationModel parameter)
    {
        _isBackground = parameter.Get("isBackground", x => x.SafeToBool());
    }

    protected override void OnColorSelected(Color color)
    {
        // In each branch the matching plan-color command runs first, and then the custom color is
        // assigned.
        if (_isBackground)
        {
            CallingViewModel.SelectBackgroundPlanColor.ExecuteIfPossible();
            CallingViewModel.BackgroundCustomColor = color;
        }
        else
        {
            CallingViewModel.SelectForegroundPlanColor.ExecuteIfPossible();
            CallingViewModel.ForegroundCustomColor = color;
        }

    }
}
