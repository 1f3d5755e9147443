using MvvmCross.Base;
using MvvmCross;
using MvvmCross.ViewModels;

using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.ViewModels.Editor;

/// <summary>
/// A group of measures. It numbers their strokes with letters and totals their calculated values.
/// </summary>
public class MeasureGroupViewModel : CalculatedMeasuresViewModel
{
    private readonly IAnnotationService _annotationService;
    private readonly IAnnotationManager _annotationManager;
    private readonly IMvxMainThreadAsyncDispatcher _mvxMainThreadAsyncDispatcher;

    public AnnotationGroup AnnotationGroup { get; private set; }
    public Guid Id => AnnotationGroup.Id;
    public Guid LayerId => AnnotationGroup.LayerId;
    public Guid OwnerId => AnnotationGroup.OwnerId;
    public string Name => AnnotationGroup.GroupName;
    public Color Color => AnnotationGroup.GroupColor.ToColor();
    public bool IsDefault => AnnotationGroup.IsDefault;

    /// <summary>
    /// Re-queried on every access from the touchable measures whose group id matches.
    /// </summary>
    public IEnumerable<MeasureViewModel> Measures =>
        _annotationService.TouchableMeasures
            .Where(a => a.Group?.Id == Id)
            .Select(a => a.Measure);

    public MeasureGroupViewModel(AnnotationGroup annotationGroup)
    {
        _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
        _annotationManager = Mvx.IoCProvider.Resolve<IAnnotationManager>();
        _mvxMainThreadAsyncDispatcher = Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();

        AnnotationGroup = annotationGroup;
    }

    /// <summary>
    /// Refreshes strokes for every measure in the group, or only for annotationId when it is given.
    /// Annotations still in the Initialized state are skipped.
    /// </summary>
    public void UpdateMeasures(Guid? annotationId = null, bool forceUnitRefresh = false, bool forceLetterRefresh = false)
    {
        var justUpdatingOneMeasure = annotationId.HasValue;
        var index = 0;
        var measureAnnotations = _annotationService.TouchableAnnotations
            .Where(a => a.IsMeasure
                && (!justUpdatingOneMeasure || a.Id == annotationId.Value)
                && a.State != AnnotationState.Initialized
                && a.MeasureGroup?.Id == Id);

        // Order is important as it's the order the measure letters are in
        foreach (var annotation in measureAnnotations)
        {
            // If only one measure is updated (user changing stroke length in editor), it can be at the measure group level in PDFs (the group doesn't have a measure).
            // In that case, stop.
            if (justUpdatingOneMeasure && annotation.Measure == null)
                return;

            // Materialised once, because lines are indexed and counted several times below.
            var lines = annotation.GetLines().ToArray();
            var count = lines.Count();
            var strokes = annotation.Measure.Strokes;
            // Taken before any edits, so the stroke-count change can be detected later.
            var currentStrokeCount = strokes.Count;

            // Only overwrite strokes lengths if it's a polyline or freeform
            if (annotation.AnnotationType == AnnotationType.MeasureTracing ||
                annotation.AnnotationType == AnnotationType.MeasureDistance)
            {
                for (var lineIndex = 0; lineIndex < count; lineIndex++)
                {
                    // Missing strokes are appended in line order, so index lineIndex stays aligned
                    // with strokes.
                    var line = lines.ElementAt(lineIndex);
                    var stroke = strokes.ElementAtOrDefault(lineIndex);
                    if (stroke != null)
                    {
                        if (forceLetterRefresh)
                            stroke.Letter = GetLetterIndexAsString(index);
                        stroke.Length = line.Length;
                        // Once dirty, always dirty until we toggle metric/imperial
                        stroke.IsDirty |= forceUnitRefresh;
                    }
                    else
                    {
                        strokes.Add(new MeasureStrokeViewModel
                        {
                            MeasureViewModel = annotation.Measure,
                            Letter = GetLetterIndexAsString(index),
                            Length = line.Length,
                            LengthOverride = annotation.Measure.MeasureInfos.StrokesOverride?.ElementAtOrDefault(lineIndex)
                        });
                    }
                    // Letters run across every measure in the group, e.g. two lines in the first
                    // measure give A and B, and the next measure starts at C.
                    index++;
                }

                // Create one stroke even if we have no lines so that we can graphically add a position manually
                // but if only one measure is updated, the measure is not loaded in the editor, so we can't add a stroke here.
                if (!strokes.Any() && !justUpdatingOneMeasure)
                    strokes.Add(new MeasureStrokeViewModel
                    {
                        MeasureViewModel = annotation.Measure,
                        Letter = GetLetterIndexAsString(index),
                        Length = 0,
                    });
                // if there are less lines than strokes, remove the strokes
                else if (count < currentStrokeCount)
                {
                    // Removes from the end so the remaining indexes stay valid.
                    for (var i = currentStrokeCount - 1; i >= Math.Max(count, justUpdatingOneMeasure ? 0 : 1); i--)
                        strokes.RemoveAt(i);
                }
            }
            else
            {
                // A single stroke carries the summed length of all lines.
                var totalLength = lines.Sum(l => l.Length);
                var stroke = strokes.ElementAtOrDefault(0);
                if (stroke != null)
                {
                    if (forceLetterRefresh)
                        stroke.Letter = GetLetterIndexAsString(index);
                    stroke.Length = totalLength;
                    // Once dirty, always dirty until we toggle metric/imperial
                    stroke.IsDirty |= forceUnitRefresh;
                }
                else
                {
                    strokes.Add(new MeasureStrokeViewModel
                    {
                        MeasureViewModel = annotation.Measure,
                        Letter = GetLetterIndexAsString(index),
                        Length = totalLength,
                    });
                }
                // Scale and position measures only need one single stroke data, so even if we have multiple lines, we need one stroke in the measure with the total length
                index += annotation.Measure.Annotation.AnnotationType == AnnotationType.ImperialMeasuringScale ? 0 : 1;
            }

            // The argument tells the measure whether strokes were added or removed.
            annotation.Measure.UpdateStrokes(currentStrokeCount != strokes.Count);

            // Update annotation after calculated measures are computed
            _mvxMainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId));
        }

        // The default group never gets totals.
        if (!IsDefault)
        {
            UpdateAllMeasuredProperties();
        }
    }

    /// <summary>
    /// Maps 0 to A, 25 to Z, 26 to AA and 27 to AB. It covers two letters only, so indexes from 702
    /// on yield non-letter characters.
    /// </summary>
    public string GetLetterIndexAsString(int index)
    {
        Func<int, string> toLetter = (i) => char.ConvertFromUtf32(i + 65);
        var firstLetter = index > 25
            ? toLetter(index / 26 - 1)
            : string.Empty;
        var secondLetter = toLetter(index % 26);

        return firstLetter + secondLetter;
    }

    public void UpdateAllMeasuredProperties()
    {
        // Excluded measures are passed separately, so the sum can treat them differently.
        var measures = Measures.Where(m => m.ExcludeMeasure is false).ToArray();
        var measuresToExclude = Measures.Where(m => m.ExcludeMeasure).ToArray();

        Perimeter = Unit.SumOfValuesForRatio1(measures.Select(m => m.Perimeter).Trim(), measuresToExclude.Select(m => m.Perimeter).Trim());
        Area = Unit.SumOfValuesForRatio1(measures.Select(m => m.Area).Trim(), measuresToExclude.Select(m => m.Area).Trim());
        Surface = Unit.SumOfValuesForRatio1(measures.Select(m => m.Surface).Trim(), measuresToExclude.Select(m => m.Surface).Trim());
        SurfaceAndFloor = Unit.SumOfValuesForRatio1(measures.Select(m => m.SurfaceAndFloor).Trim(), measuresToExclude.Select(m => m.SurfaceAndFloor).Trim());
        SurfaceTotal = Unit.SumOfValuesForRatio1(measures.Select(m => m.SurfaceTotal).Trim(), measuresToExclude.Select(m => m.SurfaceTotal).Trim());
        Volume = Unit.SumOfValuesForRatio1(measures.Select(m => m.Volume).Trim(), measuresToExclude.Select(m => m.Volume).Trim());
    }
}
