/*
 * Keeps the drawing style, calibration ratio and issue links of annotations in step with the
 * toolbar and the document viewer, and offers filtered views and observable streams over the
 * annotations of the loaded layers. Edits to the selection follow one order: take a before
 * snapshot, change the view models, take an after snapshot, report the change, then start a save
 * that is not awaited. An annotation still in the Initialized state is changed in place but left
 * out of snapshots and saves. A ratio goes to the first selected non-calibration measure when
 * there is one, and otherwise to the document viewer.
 */
namespace LannoDor.Core.Services;

using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Newtonsoft.Json;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Logging;

public partial class AnnotationService : IAnnotationService
{
    public void UpdateAnnotationIfNeeded(IssueModel issue)
    {
        // Only issues attached to the document now shown in the viewer are handled; any other
        // issue returns at once.
        if (issue.Document == null || issue.Document.Id != DocumentViewerViewModel?.DocumentItemViewModel?.GetId())
        {
            return;
        }

        // Only public-default layers are searched, so an annotation in a private or shared layer
        // linked to this issue is left as it is.
        var annotations = AllLayers.Where(l => l.IsPublicDefault)
            .SelectMany(l => l.Annotations)
            .ToArray();

        var annotation = annotations.FirstOrDefault(ann => ann.Issue?.Id == issue.Id);

        if (annotation == null)
        {
            // Fallback: an invalid annotation is matched through IssueAnnotationInfo.IssueId
            // rather than through Issue.
            annotations = AllLayers.Where(l => l.IsPublicDefault)
                .SelectMany(l => l.InvalidAnnotations)
                .ToArray();

            annotation = annotations.FirstOrDefault(ann => ann.IssueAnnotationInfo?.IssueId == issue.Id);
            if (annotation == null)
            {
                _logger.Warn($"Unable to find annotation associated with issue {issue.Id}");
                return;
            }

            var layer = annotation.Layer;

            // Moving it into Annotations makes it visible to the annotation views below, which
            // read only Annotations and never InvalidAnnotations.
            layer.InvalidAnnotations.Remove(annotation);
            layer.Annotations.Add(annotation);
        }

        annotation.Issue = issue;

        _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId, false);
    }

    public void ResetContext()
    {
        // Clears the per-document state; the clipboard and the filter context are reset after it.
        _document = null;
        _page = 0;
        _projectRole = default;
        _projectDisablePublicDefaultLayer = false;

        ClearClipboard();
        ResetFiltersContext();
    }

    /// <summary>
    /// Skip(1) drops the first value each subscriber receives.
    /// </summary>
    public IObservable<double> GetAndObserveMeasuredCalibration() => _measuredCalibrationSubject.Skip(1);

    public IEnumerable<AnnotationViewModel> MyAnnotations => MyLayers.SelectMany(l => l.Annotations);

    public IEnumerable<AnnotationViewModel> AllAnnotations => AllLayers.SelectMany(l => l.Annotations);

    /// <summary>
    /// Takes annotations from the visible layers of all three groups (mine, shared, public
    /// default); an annotation must also be ShouldBeShown and IsVisible itself.
    /// </summary>
    public IEnumerable<AnnotationViewModel> TouchableAnnotations => MyLayers
        .Where(l => l.IsVisible)
        .SelectMany(l => l.Annotations)
        .Concat(SharedLayers.Where(l => l.IsVisible).SelectMany(l => l.Annotations))
        .Concat(PublicDefaultLayers.Where(l => l.IsVisible).SelectMany(l => l.Annotations))
        .Where(a => a.ShouldBeShown && a.IsVisible);

    /// <summary>
    /// Unlike TouchableAnnotations, this leaves out my layers and does not check the annotation's
    /// own IsVisible.
    /// </summary>
    public IEnumerable<AnnotationViewModel> SharedAnnotations => SharedLayers
        .Where(l => l.IsVisible)
        .SelectMany(l => l.Annotations)
        .Concat(PublicDefaultLayers.Where(l => l.IsVisible).SelectMany(l => l.Annotations))
        .Where(a => a.ShouldBeShown);

    /// <summary>
    /// Rebuilt on every read by walking all layers; callers that use it more than once pay for each
    /// walk.
    /// </summary>
    public AnnotationViewModel[] SelectedAnnotations => TouchableAnnotations
        .Where(a => a.IsSelected && a.AnnotationType != AnnotationType.Undefined && a.IsValid())
        .ToArray();

    public int DeletableAnnotationsCount => TouchableAnnotations
        .Where(a => !a.IsMultiSelectTool && !a.CannotBeDeleted && a.IsValid())
        .Count();

    public bool HasDeletableAnnotations => DeletableAnnotationsCount > 0;

    public IObservable<AnnotationViewModel[]> GetAndObserveSelectedAnnotations() => _selectedAnnotationsSubject;

    public IObservable<int> GetAndObserveSelectedAnnotationsCount() => _selectedAnnotationsCountSubject;

    public IObservable<Guid?> GetAndObserveSelectedMeasureGroup() => _selectedMeasureGroupsSubject;

    public IObservable<Color> GetAndObserveSelectedColor() => _colorSelectedSubject
        .Where(x => x != null);

    public IObservable<LineStyle> GetAndObserveSelectedLineStyle() => _lineStyleSelectedSubject;

    public IObservable<EditionMode> GetAndObserveEditionMode() => _editionModeSubject;

    public IObservable<LayerViewModel[]> GetAndObserveLayers() => _layersSubject;

    /// <summary>
    /// Each layer's stream is merged into one, so a single emission is one layer's array and not
    /// every annotation.
    /// </summary>
    public IObservable<AnnotationViewModel[]> GetAndObserveAnnotations() => _layersSubject
        .Trim()
        .SelectMany(layers => layers.Select(l => l.GetAndObserveAnnotations())).Merge();

    public IObservable<AnnotationViewModel[]> GetAndObserveDeletedAnnotations() => _layersSubject
        .Trim()
        .SelectMany(layers => layers.Select(l => l.GetAndObserveDeletedAnnotations())).Merge();

    public IObservable<bool> GetAndObserveMultiSelectModeEnabled() => _multiSelectModeEnabled;

    public void ApplySelectedLineStyle(AnnotationViewModel annotation)
    {
        // Annotation types that take no line style are left unchanged.
        if (LineStyleRules.TakesLineStyle(annotation.AnnotationType))
        {
            annotation.LineStyle = SelectedLineStyle;
        }
    }

    public void SetSelectedLineStyle(LineStyle lineStyle)
    {
        SetToolbarLineStyle(lineStyle);

        // While the focused annotation is still Initialized, only it gets the style, with no
        // notification and no save.
        if (FocusedAnnotation != null && FocusedAnnotation.State == AnnotationState.Initialized)
        {
            ApplySelectedLineStyle(FocusedAnnotation);
            return;
        }

        var annotations = SelectedAnnotations
            .Where(a => a.CanEdit && a.TakesLineStyle)
            .ToArray();

        // Order matters: this snapshot is built before the loop changes LineStyle and the second
        // one after it, which gives the before and after pair for the change notification.
        var previousAnnotations = annotations
            .Where(a => a.State != AnnotationState.Initialized)
            .Select(a => a.ToAnnotation())
            .ToArray();

        foreach (var annotation in annotations)
        {
            annotation.LineStyle = lineStyle;
        }

        var currentAnnotations = annotations
            .Where(a => a.State != AnnotationState.Initialized)
            .Select(a => a.ToAnnotation())
            .ToArray();

        NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.LineStyle, previousAnnotations, currentAnnotations));
        // The save is not awaited, so the method returns before it completes.
        AddOrUpdate(currentAnnotations).FireAndForget();
    }

    public void SetSelectedColor(Color color)
    {
        SelectedColor = color;

        _colorSelectedSubject.OnNext(color);
    }

    /// <summary>
    /// Changes only the toolbar state and its streams, never the selected annotations. The line
    /// style goes through SetToolbarLineStyle rather than SetSelectedLineStyle for that reason.
    /// </summary>
    public void SetSelectedStyleFrom(AnnotationViewModel annotation, bool includeColor, bool includeLineStyle)
    {
        if (includeColor && ColorRules.TakesColor(annotation.AnnotationType) && !Equals(annotation.Color, SelectedColor))
        {
            SetSelectedColor(annotation.Color);
        }
        if (includeLineStyle && annotation.TakesLineStyle && annotation.LineStyle != SelectedLineStyle)
        {
            SetToolbarLineStyle(annotation.LineStyle);
        }
    }

    private void SetToolbarLineStyle(LineStyle lineStyle)
    {
        SelectedLineStyle = lineStyle;
        _lineStyleSelectedSubject.OnNext(lineStyle);
    }

    public void UpdateSelectedAnnotationsColor(Color color, bool keepSelection)
    {
        // Same path as SetSelectedLineStyle, but with no TakesColor filter, so every editable
        // selected annotation gets the color.
        if (FocusedAnnotation != null && FocusedAnnotation.State == AnnotationState.Initialized)
        {
            FocusedAnnotation.Color = color;
            return;
        }

        var annotations = SelectedAnnotations
            .Where(a => a.CanEdit)
            .ToArray();

        var previousAnnotations = annotations
            .Where(a => a.State != AnnotationState.Initialized)
            .Select(a => a.ToAnnotation())
            .ToArray();

        foreach (var annotation in annotations)
        {
            annotation.Color = color;
        }

        var currentAnnotations = annotations
            .Where(a => a.State != AnnotationState.Initialized)
            .Select(a => a.ToAnnotation())
            .ToArray();

        NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.Color, previousAnnotations, currentAnnotations));
        AddOrUpdate(currentAnnotations).FireAndForget();

        // Selection is cleared only after the save has been started.
        if (!keepSelection)
        {
            UnselectAllAnnotations();
        }
    }

    public void SetMeasuredCalibration(double measuredCalibration)
    {
        // Keeps the unit in use before calibration starts, then passes the measured value to
        // subscribers.
        PreviousUnitType = CurrentCalibrationUnitType;
        _measuredCalibrationSubject.OnNext(measuredCalibration);
        _measuredCalibration = measuredCalibration;

        // With null, SetSelectedRatio assigns no ratio; it only resets the unit type to its
        // default and refreshes the measure units.
        SetSelectedRatio(null);

        IsCalibrating = true;

        DocumentViewerViewModel.MeasureState = true;
        DocumentViewerViewModel.CalibrationMeasureState = true;
    }

    public bool SetAnnotationCalibrationRatioAndUnit(decimal ratio, UnitType unitType, bool save = false)
    {
        // The ratio goes to the first selected measure only; false tells the caller no measure was
        // selected and it should fall back. A selected calibration line is no such measure: its
        // ratio is the document's.
        if (SelectedAnnotations.Any())
        {
            // The first match in selection order wins; any other selected measures keep their
            // ratios.
            var measure = SelectedAnnotations.Where(a => a.IsMeasure && a.AnnotationType != AnnotationType.Calibration).FirstOrDefault();
            if (measure != null)
            {
                measure.Measure.CalibrationRatio = ratio;
                measure.Measure.CalibrationUnitType = unitType;

                // The measure is saved only when the caller asks for it and the measure is no
                // longer Initialized.
                if (measure.State != AnnotationState.Initialized && save)
                {
                    AddOrUpdate(measure.ToAnnotation()).FireAndForget();
                }

                DocumentViewerViewModel.CalibrationMeasureState = false;
                DocumentViewerViewModel.RaiseSelectedRatioDisplayPropertyChanged();

                UpdateMeasureGroups(measure.Id, default, true);

                return true;
            }
        }
        return false;
    }

    public void SetSelectedRatio(RatioModel ratio, bool fromCalibrationView = false, bool save = false)
    {
        if (ratio is not null)
        {
            // For example, with a distance measure selected the ratio goes to that measure; with
            // nothing or only a calibration line selected the call returns false and the viewer
            // takes the ratio.
            if (!SetAnnotationCalibrationRatioAndUnit(ratio.Ratio, ratio.UnitType, save))
            {
                DocumentViewerViewModel.SetSelectedRatio(ratio, fromCalibrationView, save);
            }
        }

        // Runs even for a null ratio, where the unit type becomes its default.
        DocumentViewerViewModel.SetSelectedUnitType(ratio?.UnitType ?? default);
        DocumentViewerViewModel.UpdateMeasureUnitType();

        // A ratio picked in the calibration view also refreshes the groups of the calibration
        // measure.
        if (fromCalibrationView && CalibrationMeasure is not null)
        {
            UpdateMeasureGroups(CalibrationMeasure.Id, default, true);
        }
    }

    public void ChangeSelectedAnnotationsToLayer(Guid layerId)
    {
        // Only IsSelected is checked here, so selected annotations that SelectedAnnotations would
        // drop (Undefined type or not IsValid) are moved as well.
        var annotationsToChange = TouchableAnnotations
            .Where(x => x.IsSelected)
            .ToArray();

        ChangeAnnotationsToLayer(layerId, annotationsToChange);
    }
}
