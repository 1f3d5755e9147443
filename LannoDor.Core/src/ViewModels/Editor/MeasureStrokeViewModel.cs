/*
 * Keeps a stroke's measured Length and an optional typed override, and exposes the effective value
 * and its display text, which prefer the override. Changing either value marks the stroke dirty
 * and raises every property derived from it. Text is produced by Unit.From, using the calibration,
 * unit type and document scaling of the owning MeasureViewModel, which must be set before any text
 * property is read. Typed text is parsed through that same owner.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Input;

using MvvmCross.Commands;
using MvvmCross.ViewModels;

using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.ViewModels.Editor;

public class MeasureStrokeViewModel : MvxNotifyPropertyChanged
{
    public MeasureViewModel MeasureViewModel { get; set; }

    private string _letter;

    public string Letter
    {
        get => _letter;
        set => SetProperty(ref _letter, value);
    }

    /// <summary>
    /// Casting the double to decimal throws OverflowException when Length is NaN, infinite or out
    /// of decimal's range.
    /// </summary>
    public decimal EffectiveLength => LengthOverride ?? (decimal)Length;

    public string EffectiveLengthText => IsOverriden ? LengthOverrideText : ToLengthText((decimal)Length);

    private double _length;

    public double Length
    {
        get => _length;
        set
        {
            if (SetProperty(ref _length, value))
            {
                // Every change sets the flag; nothing in this class clears it.
                IsDirty = true;
                RaisePropertyChanged(nameof(EffectiveLength));
                RaisePropertyChanged(nameof(EffectiveLengthText));
                RaisePropertyChanged(nameof(MeasuredLength));
            }
        }
    }

    private decimal? _lengthOverride;

    public decimal? LengthOverride
    {
        get => _lengthOverride;
        set
        {
            if (SetProperty(ref _lengthOverride, value))
            {
                IsDirty = true;
                RaisePropertyChanged(nameof(IsOverriden));
                RaisePropertyChanged(nameof(EffectiveLength));
                RaisePropertyChanged(nameof(EffectiveLengthText));
            }
        }
    }

    /// <summary>
    /// Both attributes are needed so that neither Newtonsoft nor System.Text.Json writes this
    /// derived flag.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public bool IsOverriden => LengthOverride != null;

    public string LengthOverrideText
    {
        get => IsOverriden ? ToLengthText(LengthOverride.Value) : MeasuredLength;
        set
        {
            // An empty entry removes the override, and the text falls back to MeasuredLength.
            if (string.IsNullOrEmpty(value))
            {
                LengthOverride = null;
            }
            else
            {
                var lengthOverride = MeasureViewModel.ParseLength(value, null);
                // Text that cannot be parsed leaves the override as it was.
                if (lengthOverride.HasValue)
                {
                    // if the length override is the same as the measured length, remove the override
                    var lOverrideText = ToLengthText(lengthOverride.Value);
                    var lMeasuredText = ToLengthText((decimal)Length);
                    // Comparing formatted text makes values that differ only below display
                    // precision count as equal. Both strings come from the same formatting call,
                    // whose last argument depends on whether an override is set at that moment.
                    if (lOverrideText == lMeasuredText)
                    {
                        LengthOverride = null;

                    }
                    else
                    {
                        LengthOverride = lengthOverride;
                    }
                }
            }

            // This is raised on every set, so after rejected or normalised input the bound field
            // re-reads the stored value.
            RaisePropertyChanged(nameof(LengthOverrideText));
        }
    }

    public string MeasuredLength => ToLengthText((decimal)Length);

    private string ToLengthText(decimal value)
    {
        // Metric uses Meter as the base unit and any other unit type uses Inch. Only the final
        // argument changes with IsOverriden.
        return Unit.From(value, MeasureViewModel.CalibrationRatio, MeasureViewModel.GetCurrentUnitType(), MeasureViewModel.GetCurrentUnitType() == UnitType.Metric ? UnitList.Meter : UnitList.Inch, default, MeasureViewModel.Annotation.DocumentUpscale, MeasureViewModel.Annotation.DocumentResolution, IsOverriden ? 128 : 4).ToString();
    }

    /// <summary>
    /// Nothing changes here; it only asks the view to re-read the text, for example after the
    /// owner's unit type changes.
    /// </summary>
    public void UpdateStrokeLengthText() => RaisePropertyChanged(nameof(EffectiveLengthText));

    private bool _isDirty;

    public bool IsDirty
    {
        get => _isDirty;
        set => SetProperty(ref _isDirty, value);
    }

    private ICommand _enterEditModeCommand;
    public ICommand EnterEditModeCommand => _enterEditModeCommand ??= new MvxCommand(() =>
    {
        // Seeds the override with the current measured length, so IsOverriden turns true and the
        // stroke becomes dirty before any edit.
        LengthOverride = (decimal)Length;
    });
}
