/*
 * Keeps one measure of an annotation as raw pixel values (area, a height stored at calibration
 * ratio 1, and a perimeter summed from its strokes) and turns them into display units through
 * Unit.From, using the calibration ratio, the active unit type and the annotation's document
 * upscale and resolution. Setting AreaInPixels, HeightInPixelsForRatio1 or calling UpdateStrokes
 * recomputes the derived Unit properties, and height-dependent values are produced only when a
 * height exists. User edits to the height or the include/exclude toggle also refresh the
 * annotation's measure group and save the annotation through the annotation service without
 * awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.Editor
{
    public class MeasureViewModel : CalculatedMeasuresViewModel
    {
        /// <summary>
        /// Held weakly so this view model does not keep the annotation alive; once it is collected,
        /// Annotation returns null.
        /// </summary>
        private readonly WeakReference<Annotations.AnnotationViewModel> _annotation;
        private decimal _calibrationRatio;
        private LannoDor.Client.Entities.Annotations.UnitType _calibrationUnitType;
        private Unit _height;
        private decimal _heightInPixelsForRatio1;
        private decimal _areaInPixels;
        private bool _excludeMeasure;
        private bool _excludeMeasureButtonIsVisible;
        private readonly IAnnotationService _annotationService;

        public Annotations.AnnotationViewModel Annotation
        {
            get => _annotation.TryGetTarget(out var annotation) ? annotation : default;
            private init => _annotation = new WeakReference<Annotations.AnnotationViewModel>(value);
        }
        
        public bool IsSelected => Annotation.IsSelected;

        public event EventHandler HeightChanged;
        public event EventHandler StrokesCountChanged;

        /// <summary>
        /// Built once per type and used only to find a preset label for the current calibration
        /// ratio in GetScaleDescription.
        /// </summary>
        private static readonly List<Ratios.RatioModel> _defaultMetricRatios = RatiosExtensions.GetScaleList(LannoDor.Client.Entities.Annotations.UnitType.Metric);
        private static readonly List<Ratios.RatioModel> _defaultImperialRatios = RatiosExtensions.GetScaleList(LannoDor.Client.Entities.Annotations.UnitType.Imperial);

        public Ratios.RatioModel Scale => Ratios.RatioModel.FromCalibrationRatioAndUnitType(CalibrationRatio, CalibrationUnitType);

        public string ScaleDescription => GetScaleDescription();

        public decimal CalibrationRatio
        {
            get => _calibrationRatio;
            set
            {
                if (SetProperty(ref _calibrationRatio, value))
                {
                    RaisePropertyChanged(() => ScaleDescription);
                }
            }
        }
        
        public LannoDor.Client.Entities.Annotations.UnitType CalibrationUnitType
        {
            get => _calibrationUnitType;
            set
            {
                if(SetProperty(ref _calibrationUnitType, value))
                {
                    RaisePropertyChanged(() => ScaleDescription);
                }
            }
        }

        public string HeightText
        {
            // A missing or zero height shows as empty text rather than a zero length.
            get => HasHeight ? Height.ToString() : string.Empty;
            set
            {
                // If parsing fails the height is left as it was, but the change is still raised so
                // the bound text returns to the formatted current height.
                ParseAndSetHeight(value);
                RaisePropertyChanged(() => HeightText);
            }
        }

        public Unit Height
        {
            get => _height;
            set
            {
                if (SetProperty(ref _height, value))
                {
                    RaisePropertyChanged(() => HasHeight);
                    RaisePropertyChanged(() => HeightText);
                }
            }
        }

        /// <summary>
        /// A null Height makes the lifted comparison null, which counts as false.
        /// </summary>
        public bool HasHeight => Height?.Value > 0;

        public string LengthMask => GetLengthMask();

        /// <summary>
        /// The height is stored as if the ratio were 1, so changing CalibrationRatio does not
        /// change this value; the ratio is applied later in HeightInPixelsUsingMeasureRatio.
        /// </summary>
        public decimal HeightInPixelsForRatio1
        {
            get => _heightInPixelsForRatio1;
            set
            {
                if (SetProperty(ref _heightInPixelsForRatio1, value))
                {
                    UpdateHeight();
                    UpdateHeightRelatedValues();
                }
            }
        }

        public ICommand ToggleIncludeExcludeCommand
        {
            get;
            private set;
        }
        
        public decimal AreaInPixels
        {
            get => _areaInPixels;
            set
            {
                if (SetProperty(ref _areaInPixels, value))
                {
                    // Area is refreshed before the height-dependent values, which check HasArea.
                    UpdateArea();
                    UpdateHeightRelatedValues();
                    // The null-conditional calls skip the group update when the annotation has
                    // been collected or has no measure group.
                    Annotation?.MeasureGroup?.UpdateAllMeasuredProperties();
                }
            }
        }

        public bool ExcludeMeasure
        {
            get => _excludeMeasure;
            set
            {
                SetProperty(ref _excludeMeasure, value);
            }
        }

        public bool ExcludeMeasureButtonIsVisible
        {
            get => _excludeMeasureButtonIsVisible;
            set
            {
                SetProperty(ref _excludeMeasureButtonIsVisible, value);
            }
        }

        public LannoDor.Client.Entities.Annotations.MeasureInfo MeasureInfos { get; }

        private decimal PerimeterInPixels => Strokes.Safe().Sum(s => s.EffectiveLength);

        /// <summary>
        /// These combine pixel area and perimeter with the height scaled by the calibration ratio.
        /// Example: perimeter 200, area 300, height 50 at ratio 1, ratio 2 gives height 100,
        /// surface 20000, surface and floor 20300, total 20600, volume 30000.
        /// </summary>
        private decimal VolumeInPixels => AreaInPixels * HeightInPixelsUsingMeasureRatio;
        private decimal SurfaceInPixels => PerimeterInPixels * HeightInPixelsUsingMeasureRatio;
        private decimal SurfaceAndFloorInPixels => PerimeterInPixels * HeightInPixelsUsingMeasureRatio + AreaInPixels;
        private decimal SurfaceTotalInPixels => PerimeterInPixels * HeightInPixelsUsingMeasureRatio + 2 * AreaInPixels;

        private decimal HeightInPixelsUsingMeasureRatio => HeightInPixelsForRatio1 * CalibrationRatio;

        public MvxObservableCollection<MeasureStrokeViewModel> Strokes { get; }

        /// <summary>
        /// Field initializers run before the constructor body, so this is already resolved when
        /// ToggleIncludeExcludeCommand is created.
        /// </summary>
        protected readonly ICommandFactory CommandFactory = Mvx.IoCProvider.Resolve<ICommandFactory>();

        public MeasureViewModel(Annotations.AnnotationViewModel annotation, LannoDor.Client.Entities.Annotations.MeasureInfo measureInfo)
        {
            Annotation = annotation;
            MeasureInfos = measureInfo;
            // Backing fields are set directly so no change notifications or recalculations fire
            // during construction; only the height is converted here, while area and perimeter
            // wait for AreaInPixels or UpdateStrokes.
            _calibrationRatio = MeasureInfos.CalibrationRatio;
            _calibrationUnitType = MeasureInfos.CalibrationUnitType;
            _heightInPixelsForRatio1 = MeasureInfos.HeightInPixels;
            _excludeMeasure = MeasureInfos.ExcludedMeasure;

            _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
            Strokes = new MvxObservableCollection<MeasureStrokeViewModel>();
            ToggleIncludeExcludeCommand = CommandFactory.CreateCommand(ToggleIncludeExcludeArea);

            UpdateHeight();
        }
        
        private void ToggleIncludeExcludeArea()
        {
            // The flag is flipped first so the group totals recomputed next already see the new
            // state, and the saved annotation carries it.
            ExcludeMeasure = !ExcludeMeasure;
            Annotation.MeasureGroup.UpdateAllMeasuredProperties();
            _annotationService.AddOrUpdate(Annotation.ToAnnotation()).FireAndForget();
        }

        /// <summary>
        /// Called when the display unit changes: the mask, the height text and the scale label
        /// depend on the current unit type.
        /// </summary>
        public void UpdateUnitDisplayMode()
        {
            RaisePropertyChanged(() => LengthMask);
            UpdateHeight();
            RaisePropertyChanged(() => ScaleDescription);
        }

        public void UpdateStrokes(bool hasStrokesCountChanged)
        {
            // The count event is raised before any values are recomputed, so handlers see the old
            // perimeter and area.
            if (hasStrokesCountChanged)
            {
                StrokesCountChanged?.Invoke(this, EventArgs.Empty);
            }

            // Only strokes flagged dirty rebuild their length text; the perimeter then sums
            // EffectiveLength over every stroke.
            Strokes.Where(s => s.IsDirty).Do(s => s.UpdateStrokeLengthText());
            UpdatePerimeter();
            UpdateArea();
            UpdateHeightRelatedValues();
        }

        private void UpdatePerimeter()
        {
            // Perimeter and per-stroke lengths use a fraction precision of 4 instead of the
            // default 128.
            Perimeter = GetUnit(Client.Entities.Annotations.MeasureType.Length, PerimeterInPixels, fractionPrecision: 4);
        }

        private void UpdateArea()
        {
            Area = GetUnit(Client.Entities.Annotations.MeasureType.Surface, AreaInPixels);
        }

        private void UpdateHeight()
        {
            // Ratio 1 matches how the height is stored, so the calibration ratio is not applied
            // twice.
            Height = GetUnit(Client.Entities.Annotations.MeasureType.Length, HeightInPixelsForRatio1, ratio: 1);
        }

        private void UpdateHeightRelatedValues()
        {
            // Surface needs only a height; the other three also need an area, and each becomes
            // null when its inputs are missing.
            Surface = HasHeight ? GetUnit(Client.Entities.Annotations.MeasureType.Surface, SurfaceInPixels) : null;
            SurfaceAndFloor = HasHeight && HasArea ? GetUnit(Client.Entities.Annotations.MeasureType.Surface, SurfaceAndFloorInPixels) : null;
            SurfaceTotal = HasHeight && HasArea ? GetUnit(Client.Entities.Annotations.MeasureType.Surface, SurfaceTotalInPixels) : null;
            Volume = HasHeight && HasArea ? GetUnit(Client.Entities.Annotations.MeasureType.Volume, VolumeInPixels) : null;
        }

        private Unit GetUnit(Client.Entities.Annotations.MeasureType measureType, decimal value, int fractionPrecision = 128, decimal? ratio = null) =>
            Unit.From(value, ratio ?? CalibrationRatio, GetCurrentUnitType(), Client.Entities.Annotations.UnitList.Project, measureType, Annotation.DocumentUpscale, Annotation.DocumentResolution,
                fractionPrecision);

        public Client.Entities.Annotations.UnitType GetCurrentUnitType()
        {
            // The service's current unit type wins; this measure's own calibration unit type is
            // used only when the service reports None.
            var unitType = _annotationService.CurrentCalibrationUnitType;
            if (unitType == LannoDor.Client.Entities.Annotations.UnitType.None)
            {
                unitType = CalibrationUnitType;
            }

            return unitType;
        }

        private string GetScaleDescription()
        {
            // Any type other than Metric, None included, selects the imperial list.
            var ratiolist = _annotationService.CurrentCalibrationUnitType == LannoDor.Client.Entities.Annotations.UnitType.Metric
                ? _defaultMetricRatios
                : _defaultImperialRatios;

            // The comparison within double.Epsilon amounts to equality after converting to double,
            // so only exact preset ratios get a preset label.
            var defaultRatio = ratiolist.FirstOrDefault(it =>
                Math.Abs((double)(it.Ratio - CalibrationRatio)) < double.Epsilon &&
                it.UnitType == _annotationService.CurrentCalibrationUnitType);

            // Without a preset match the scale's own label is used with line breaks removed, and
            // empty text when Scale is null.
            return defaultRatio?.Display ?? Scale?.DisplayIndice.Replace("\n", string.Empty).Replace("\r", string.Empty) ?? string.Empty;
        }

        private string GetLengthMask()
        {
            if (GetCurrentUnitType() == LannoDor.Client.Entities.Annotations.UnitType.Metric)
            {
                // Metric input allows digits with one optional dot or comma separator and an
                // optional trailing m; empty input also matches.
                return "^([0-9]*[.,]?[0-9]*[m]?)?$";
            }
            else
            {
                // Imperial input allows whole numbers, optional fractions and straight or curly
                // foot and inch marks, with an optional hyphen or space between the parts.
                return "^\\d*(\\s?\\d*\\/?\\d*)?\\s*(\\\"|”|\\'|`|’)?[-\\s]?\\d*(\\s\\d*\\/?\\d*)?(\\\"|”|\\'|`|’)?$";
            }
        }

        /// <summary>
        /// Returns the parsed length in pixels at ratio 1, or null when the text cannot be parsed;
        /// the ratio defaults to the calibration ratio.
        /// </summary>
        public decimal? ParseLength(string heightText, decimal? ratio = null)
        {
            if (Unit.ParseLength(heightText, GetCurrentUnitType(), ratio ?? CalibrationRatio, Annotation.DocumentUpscale, Annotation.DocumentResolution, out decimal pixelsAtRatio1))
            {
                return pixelsAtRatio1;
            }
            return null;
        }

        private void ParseAndSetHeight(string heightText)
        {
            // Ratio 1 is passed so the result can go straight into HeightInPixelsForRatio1.
            var pixelsAtRatio1 = ParseLength(heightText, 1);

            if (pixelsAtRatio1 != null)
            {
                // This setter already recomputes Height and the height-dependent values; the group
                // is refreshed afterwards so its totals include them before saving.
                HeightInPixelsForRatio1 = pixelsAtRatio1.Value;
                Annotation.MeasureGroup.UpdateAllMeasuredProperties();
                _annotationService.AddOrUpdate(Annotation.ToAnnotation()).FireAndForget();
            }

            HeightChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each selection change of the annotation is mapped to this measure, so subscribers learn
        /// which measure it came from.
        /// </summary>
        public IObservable<MeasureViewModel> IsSelectedChanged() => Annotation.IsSelectedChanged().Select(_ => this);

        /// <summary>
        /// Snapshots the current state for saving, including formatted strings of the measured
        /// values alongside the raw pixels.
        /// </summary>
        public LannoDor.Client.Entities.Annotations.MeasureInfo ToMeasureInfo() =>
            new()
            {
                CalibrationRatio = CalibrationRatio,
                CalibrationUnitType = CalibrationUnitType,
                HeightInPixels = HeightInPixelsForRatio1,
                StrokesOverride = Strokes.Select(s => s.LengthOverride).ToArray(),
                MeasuredStrokes = GetMeasuredStrokes(),
                MeasuredPerimeter = GetMeasuredPerimeter(),
                MeasuredArea = GetMeasuredArea(),
                ExcludedMeasure = ExcludeMeasure,
            };

        private string[] GetMeasuredStrokes() =>
            Strokes
                .Select(s => GetUnit(MeasureType.Length, s.EffectiveLength, fractionPrecision: 4).AsString())
                .ToArray();

        private string GetMeasuredPerimeter()
        {
            // A measure without strokes saves no perimeter.
            if (Strokes.None())
                return null;
            return Perimeter.AsString();
        }

        private string GetMeasuredArea()
        {
            // An area is saved only when strokes exist, the annotation measures area, and an area
            // is present.
            if (Strokes.None() || !Annotation.IsAreaMeasure || !HasArea) 
                return null;

            return Area.AsString();
        }
    }
}
