/*
 * Lets the user pick a drawing scale from a list, or derive one by entering the real length of a
 * measured calibration distance. The constructor enables distance entry whenever the observed
 * measured calibration is above zero and listens for RatioSelectedMessage. Init chooses the unit
 * system from the service's current or previous unit type. Editing the major or minor value reruns
 * CalculateRatio, which turns the measured calibration into a pending ratio. SaveCalibration is
 * enabled only while that ratio exists, and it writes the ratio to the service and, for a focused
 * calibration annotation, to that annotation's measure.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using static LannoDor.Core.ViewModels.Editor.Ratios;

namespace LannoDor.Core.ViewModels.Editor;

public class CalibrationAndRatioViewModel : BaseViewModel
{
    public static string StaticContext = "CalibrationAndRatioViewModel";
    private readonly IAnnotationService _annotationService;
    private bool _isInCalibrationMode;
    private UnitType _unitType;
    private IEnumerable<RatioModel>? _ratioValues;
    private bool _canEnterDistance;
    /// <summary>
    /// Unit system of the calibration being edited; it defaults to Architecture and is overwritten
    /// whenever IsImperial is set.
    /// </summary>
    private UnitType _temporaryCalibrationUnitType = UnitType.Architecture;
    private ICommand? _toggleCalibrationMode;
    private ICommand? _setIsImperial;
    private ICommand? _ratioSelected;
    private string _calibrationMajorUnitValue = string.Empty;
    private string _calibrationMinorUnitValue = string.Empty;
    /// <summary>
    /// Pending ratio computed from the entered distance; null when no valid ratio results, which
    /// disables SaveCalibration.
    /// </summary>
    private RatioModel? _tempRatio;
    private MvxCommand? _saveCalibration;

    public CalibrationAndRatioViewModel(IAnnotationService annotationService)
    {
        _annotationService = annotationService;

        Observe(annotationService.GetAndObserveMeasuredCalibration(),
            calibrationMeasured => CanEnterDistance = calibrationMeasured > 0);

        _messenger.Subscribe<RatioSelectedMessage>(OnRatioSelected)
            .DisposeWith(Subscriptions);
    }

    public void Init()
    {
        // Fallback order: current calibration unit type, then previous unit type, then
        // Architecture when both are Undefined.
        _temporaryCalibrationUnitType =
            _annotationService.CurrentCalibrationUnitType != UnitType.Undefined
                ? _annotationService.CurrentCalibrationUnitType
                : _annotationService.PreviousUnitType;

        if (_temporaryCalibrationUnitType == UnitType.Undefined)
        {
            _temporaryCalibrationUnitType = UnitType.Architecture;
        }

        IsImperial = _temporaryCalibrationUnitType == UnitType.Architecture;
        IsInCalibrationMode = _annotationService.IsCalibrating;
        // The null-propagated comparison is false when the calibration measure, its measure or its
        // perimeter value is missing.
        CanEnterDistance = _annotationService.CalibrationMeasure?.Measure?.Perimeter.Value > 0;
    }

    private void OnRatioSelected(RatioSelectedMessage message)
    {
        if (message?.Ratio == null)
        {
            return;
        }

        // Matches by ratio value so the list's own instance gets marked; with no match, null is
        // passed and the selection is only cleared.
        var ratiomodel = RatioValues.FirstOrDefault(x => x.Ratio == message.Ratio.Ratio);

        UpdateRatioSelected(ratiomodel);
    }

    public bool IsInCalibrationMode
    {
        get => _isInCalibrationMode;
        set
        {
            SetProperty(ref _isInCalibrationMode, value);
            // Only turning the mode off is pushed to the service here; ToggleCalibrationMode sets
            // IsCalibrating when turning it on.
            if (!value)
            {
                _annotationService.IsCalibrating = false;
            }
        }
    }

    public override string Context => StaticContext;

    public bool IsImperial
    {
        // Any unit type other than Architecture, including Undefined, reads as not imperial.
        get => _unitType == UnitType.Architecture;
        set
        {
            var unitType = value ? UnitType.Architecture : UnitType.Metric;
            _unitType = unitType;
            _temporaryCalibrationUnitType = unitType;
            // Switching system rebuilds the scale list around the current calibration ratio, and
            // the unit labels are re-raised because they depend on _unitType.
            RatioValues = unitType
                .GetScaleList(_annotationService.CurrentCalibrationRatio, GetScaleHeaders());
            RaisePropertyChanged(nameof(IsImperial));
            RaisePropertyChanged(() => CalibrationMajorUnitDisplay);
            RaisePropertyChanged(() => CalibrationMinorUnitDisplay);
        }
    }

    private string[]? GetScaleHeaders()
    {
        const string format = "measure_imperial_header_{0}";
        var architecture = string.Format(format, "architecture");
        var engineering = string.Format(format, "engineering");
        var map = string.Format(format, "map");
        // Only the imperial list gets the three localized section headers; metric passes null.
        return _unitType == UnitType.Architecture
            ? [Localize(architecture), Localize(engineering), Localize(map)]
            : null;
    }

    public string CalibrationMajorUnitDisplay =>
        _unitType == UnitType.Architecture
            ? Localize("measure_imperial_major")
            : Localize("measure_metric_major")
        ;

    public string CalibrationMinorUnitDisplay =>
        _unitType == UnitType.Architecture
            ? Localize("measure_imperial_minor")
            : Localize("measure_metric_minor")
        ;

    public IEnumerable<RatioModel>? RatioValues
    {
        get => _ratioValues;
        set => SetProperty(ref _ratioValues, value);
    }

    public string CalibrationMajorUnitValue
    {
        get => _calibrationMajorUnitValue;
        set
        {
            if (SetProperty(ref _calibrationMajorUnitValue, value))
            {
                CalculateRatio();
            }
        }
    }

    public string CalibrationMinorUnitValue
    {
        get => _calibrationMinorUnitValue;
        set
        {
            if (SetProperty(ref _calibrationMinorUnitValue, value))
            {
                CalculateRatio();
            }
        }
    }

    public bool CanEnterDistance
    {
        get => _canEnterDistance;
        private set
        {
            SetProperty(ref _canEnterDistance, value);
            // Each assignment clears both entered values; when they actually change, their setters
            // rerun CalculateRatio.
            CalibrationMajorUnitValue = "";
            CalibrationMinorUnitValue = "";
        }
    }

    public ICommand ToggleCalibrationMode =>
        _toggleCalibrationMode ??= new MvxCommand(() =>
        {
            IsInCalibrationMode = !IsInCalibrationMode;
            _annotationService.IsCalibrating = IsInCalibrationMode;
        });

    public ICommand SetIsImperial =>
        _setIsImperial ??= new MvxCommand<bool>(value => { IsImperial = value; });

    public ICommand RatioSelected =>
        _ratioSelected ??= new MvxCommand<RatioModel>(
            item =>
            {
                // Header rows are section labels and cannot be chosen.
                if (item.IsHeader)
                {
                    return;
                }

                // If any selected annotation is not one of the four measure types and a
                // calibration measure exists, that calibration measure is removed before the new
                // ratio applies.
                if (_annotationService.SelectedAnnotations.Any(a =>
                        a.AnnotationType != AnnotationType.StraightMeasure &&
                        a.AnnotationType != AnnotationType.RectangleMeasure &&
                        a.AnnotationType != AnnotationType.LineCutMeasure &&
                        a.AnnotationType != AnnotationType.FreehandMeasure) &&
                    _annotationService.CalibrationMeasure != null)
                {
                    _annotationService.RemoveAnnotation(
                        _annotationService.CalibrationMeasure,
                        false);
                }

                UpdateRatioSelected(item);

                _annotationService.SetSelectedRatio(item, true);
            });

    private void UpdateRatioSelected(RatioModel? item)
    {
        // Every selected flag is cleared first, so passing a header or null leaves nothing
        // selected.
        foreach (var x in RatioValues!.Where(x => x.Selected))
        {
            x.Selected = false;
        }

        if (item is null || item.IsHeader)
        {
            return;
        }

        item.Selected = true;
    }

    private void CalculateRatio()
    {
        // Imperial pairs feet with inches; metric pairs meters with centimeters.
        var majorUnitType = IsImperial
            ? UnitList.Feet
            : UnitList.Meters;

        var minorUnitType = IsImperial
            ? UnitList.Inches
            : UnitList.Centimeters;
        // Without a calibration measure there is no ratio to compute, so no ratio is pending.
        if (_annotationService.CalibrationMeasure == null)
        {
            _tempRatio = null;
            SaveCalibration.RaiseCanExecuteChanged();
            return;
        }

        var upscale = _annotationService.CalibrationMeasure.DocumentUpscale;
        // A blank minor value is passed as "0", so a major value of "10" with an empty minor field
        // is read as 10 feet and 0 inches.
        var value = Unit.FromManualCalibration(
            _annotationService.MeasuredCalibration,
            majorUnitType,
            CalibrationMajorUnitValue,
            minorUnitType,
            string.IsNullOrWhiteSpace(CalibrationMinorUnitValue) ? "0" : CalibrationMinorUnitValue,
            upscale
        );
        var newRatio = new RatioModel(
            decimal.One,
            value.Ratio,
            IsImperial ? UnitType.Architecture : UnitType.Metric,
            value.Ratio
        );

        // A zero ratio gives no usable calibration, so nothing is pending.
        if (value.Ratio == 0 ||
            newRatio.Ratio == 0
           )
        {
            _tempRatio = null;
        }
        else
        {
            var list = IsImperial
                ? UnitType.Architecture.GetScaleList(newRatio.Ratio, GetScaleHeaders())
                : UnitType.Metric.GetScaleList(newRatio.Ratio, GetScaleHeaders());

            // A standard scale entry with an equal ratio is preferred, so its list label is
            // reused; otherwise the computed model is kept.
            _tempRatio = list.FirstOrDefault(m => m.Ratio == newRatio.Ratio) ?? newRatio;
        }

        SaveCalibration.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Can-execute is _tempRatio != null, and CalculateRatio raises RaiseCanExecuteChanged after
    /// each update so the button state follows the entered values.
    /// </summary>
    public MvxCommand SaveCalibration =>
        _saveCalibration ??= new MvxCommand(() =>
        {
            // For a focused calibration annotation, the pending ratio and unit type are written
            // into its measure and the measure group is updated before the annotation is
            // unselected.
            if (_annotationService.FocusedAnnotation
                    ?.AnnotationType == AnnotationType.Calibration)
            {
                var focusedAnnotation = _annotationService.FocusedAnnotation;

                focusedAnnotation.Measure!.CalibrationRatio = _tempRatio!.Ratio;
                focusedAnnotation.Measure.CalibrationUnitType = _tempRatio!.UnitType;

                focusedAnnotation.MeasureGroup!.UpdateMeasures(focusedAnnotation.Id, true);

                _annotationService.UnselectFocusedAnnotation();
            }

            // The ratio is applied to the service in every case, and an existing calibration
            // measure is then saved without awaiting.
            _annotationService.SetSelectedRatio(_tempRatio, true);

            if (_annotationService.CalibrationMeasure != null)
            {
                _annotationService.AddOrUpdate(
                        _annotationService.CalibrationMeasure.ToAnnotation())
                    .FireAndForget();
            }
        }, () => _tempRatio != null);
}
