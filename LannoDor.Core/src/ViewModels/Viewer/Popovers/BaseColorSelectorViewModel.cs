/*
 * Base view model for a color popover: subclasses override OnColorSelected to apply a color, and
 * the base supplies a grid of preset colors, seven recent-color slots and an optional custom color
 * editor. Initialize reads the custom-colors feature flag and loads recent colors only when the
 * flag is on. Both the recent-color and custom-color commands stay disabled while it is off.
 * Picking a recent color or confirming a custom one runs ApplyAndRecord, which applies the color
 * first and then replaces RecentColors with the list the service returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Client;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Logging;
using LannoDor.Settings;
using Color = LannoDor.Client.Entities.Annotations.Color;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public abstract class BaseColorSelectorViewModel<TViewModel> : BaseViewModel, IHasCallingViewModel<TViewModel>
    where TViewModel : MvxViewModel
{
    private readonly IFeatureService _featureService;
    private readonly IRecentColorsService _recentColorsService;
    private bool _isCustomColorsEnabled;
    private CustomColorViewModel _customColor;
    private ICommand _colorSelected;
    /// <summary>
    /// Starts as seven empty slots, so the list is never null before Initialize or after a failed
    /// load.
    /// </summary>
    private IReadOnlyList<RecentColorSlot> _recentColors = ToSlots([]);

    protected BaseColorSelectorViewModel(IFeatureService featureService, IRecentColorsService recentColorsService)
    {
        _featureService = featureService;
        _recentColorsService = recentColorsService;

        PickRecentColorCommand = new MvxAsyncCommand<Color>(PickRecentColor, color => IsCustomColorsEnabled && color != null);
        OpenCustomColorCommand = new MvxCommand(OpenCustomColor, () => IsCustomColorsEnabled);
    }

    /// <summary>
    /// Subclasses must override this, since the base throws. It is reached from ColorSelected,
    /// PickRecentColorCommand and the custom editor.
    /// </summary>
    protected virtual void OnColorSelected(Color color)
    {
        throw new NotImplementedException("Do not call base.OnColorSelected");
    }

    public ICommand ColorSelected => _colorSelected ??= new MvxCommand<Color>(OnColorSelected);

    public Color[] ColorArray => ColorMatrix.Cast<Color>().ToArray();

    /// <summary>
    /// Lays presets out row by row, four per row, so preset 5 lands at row 1, column 1. Cells past
    /// the last preset stay null, and a new matrix is built on every read.
    /// </summary>
    public Color[,] ColorMatrix
    {
        get
        {
            Color[,] colorMatrix = new Color[3, 4];

            for (int i = 0; i < Color.Presets.Count; i++)
            {
                colorMatrix[i / 4, i % 4] = Color.Presets[i];
            }

            return colorMatrix;
        }
    }

    public TViewModel CallingViewModel { get; set; }

    protected virtual Color CurrentColor => null;

    public bool IsCustomColorsEnabled
    {
        get { return _isCustomColorsEnabled; }
        private set
        {
            // The CanExecute of both commands reads this flag, so they must re-query whenever it
            // changes.
            if (SetProperty(ref _isCustomColorsEnabled, value))
            {
                PickRecentColorCommand.RaiseCanExecuteChanged();
                OpenCustomColorCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<RecentColorSlot> RecentColors
    {
        get { return _recentColors; }
        private set { SetProperty(ref _recentColors, value); }
    }

    public CustomColorViewModel CustomColor
    {
        get { return _customColor; }
        private set
        {
            if (SetProperty(ref _customColor, value))
            {
                // IsCustomColorOpen is derived from CustomColor, so bindings only see it change if
                // it is raised here.
                RaisePropertyChanged(nameof(IsCustomColorOpen));
            }
        }
    }

    public bool IsCustomColorOpen => CustomColor != null;

    public IMvxAsyncCommand<Color> PickRecentColorCommand { get; }

    public IMvxCommand OpenCustomColorCommand { get; }

    public override async Task Initialize()
    {
        await base.Initialize();

        IsCustomColorsEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.CustomMarkupColors).SafeOrDefault(false);
        if (IsCustomColorsEnabled)
        {
            try
            {
                // A failed load is only logged, and the empty slots stay in place.
                RecentColors = ToSlots(await _recentColorsService.GetRecentColors());
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unable to load recent colors");
            }
        }
    }

    public void CloseCustomColor()
    {
        CustomColor = null;
    }

    private void OpenCustomColor()
    {
        // Seeds the editor with the subclass's current color, falling back to the first recent
        // slot. The editor gets callbacks to apply a color and to close itself.
        CustomColor = new CustomColorViewModel(CurrentColor ?? RecentColors[0].Color, UseCustomColor, CloseCustomColor);
    }

    private Task UseCustomColor(Color color)
    {
        // The editor is closed before the color is applied, so it is gone even if recording fails.
        CloseCustomColor();
        return ApplyAndRecord(color);
    }

    private Task PickRecentColor(Color color)
    {
        return ApplyAndRecord(color);
    }

    private async Task ApplyAndRecord(Color color)
    {
        // The color is applied before it is recorded, so a recent-colors service failure, which is
        // only logged, cannot stop the selection.
        OnColorSelected(color);
        try
        {
            RecentColors = ToSlots(await _recentColorsService.AddRecentColor(color));
        }
        catch (Exception e)
        {
            Logger.Error(e, "Unable to record recent color {0}", color.ToHex());
        }
    }

    private static IReadOnlyList<RecentColorSlot> ToSlots(IReadOnlyList<Color> colors)
    {
        // Always yields exactly seven slots: three colors fill slots 0 to 2, slots 3 to 6 hold
        // null, and any colors past the seventh are dropped.
        return Enumerable.Range(0, 7).Select(index => new RecentColorSlot(index < colors.Count ? colors[index] : null)).ToList();
    }
}
