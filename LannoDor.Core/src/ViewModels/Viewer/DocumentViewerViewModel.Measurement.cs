/*
 * Handles the measurement side of the document viewer: cycling the unit in which measures are
 * shown, toggling the line, area, calibration and measure-group tools, and a temporary mode for
 * moving annotations between measure groups. Most actions flip a view-model flag and then tell the
 * annotation service, whose calibration ratio and edition mode decide which commands can run.
 * EnableAnnotationChangeMeasureGroupMode records the group panel's open state and the group mode
 * in two fields, and DisableAnnotationChangeMeasureGroupMode reads them back, so the two must be
 * called as a pair.
 */
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.ViewModels.Viewer
{
    using DisplayUnitType = LannoDor.Client.Entities.Annotations.DisplayUnitType;

    public partial class DocumentViewerViewModel
    {
        private void OnToggleDisplayMeasure()
        {
            var measureModes = Enum.GetValues(typeof(DisplayUnitType)).Cast<DisplayUnitType>().ToList();
            var currentModeIndex = measureModes.IndexOf(DisplayMeasureMode);
            // Pre-increments the index and wraps to the first value past the end; with three enum
            // values, index 2 becomes 3 and wraps to 0. An unknown current mode gives IndexOf -1,
            // which becomes 0.
            var newMode = measureModes[++currentModeIndex >= measureModes.Count ? 0 : currentModeIndex];
            ChangeDisplayMode(newMode);
            // After the new mode is set, it is copied onto the browse list's document; then the
            // annotation service refreshes groups and unit display, and calibration is switched
            // off.
            UpdateMeasureUnitType();
            _annotationService.UpdateMeasureGroups();
            _annotationService.UpdateMeasureUnitDisplayMode();
            CalibrationMeasureState = false;
        }

        private void ChangeDisplayMode(DisplayUnitType measureMode, bool save = true)
        {
            DisplayMeasureMode = measureMode;
            var measureUnitType = measureMode.ToUnitType();
            // The unit type is derived from the display mode; save defaults to true and is passed
            // through unchanged.
            SetSelectedUnitType(measureUnitType, save: save);
        }

        public void UpdateMeasureUnitType()
        {
            // Finds the browse-list entry with the same id as the open document so its
            // MeasureUnitType follows the viewer; when no entry matches, it returns without
            // change.
            var currentDocument = _projectBrowseService.GetObservableItems()
                                                       .FirstOrDefault(d => d.GetId() == DocumentItemViewModel.Document.Id) as DocumentItemViewModel;
            if (currentDocument is null || currentDocument.Document is null)
                return;

            currentDocument.Document.MeasureUnitType = DisplayMeasureMode;
        }

        public IMvxCommand ToggleMeasureGroupsCommand
        {
            // Created on first access and cached. It can run only with a positive calibration
            // ratio in Edition mode.
            get => _toggleMeasureGroupsCommand ??= new MvxCommand(
                () =>
                {
                    MeasureGroupsState = !MeasureGroupsState;
                    // Closing the groups panel puts the group mode back to Read; opening it
                    // switches calibration off.
                    if (!MeasureGroupsState)
                    {
                        _annotationService.CurrentMeasureGroupMode = MeasureGroupMode.Read;
                    }
                    else
                    {
                        CalibrationMeasureState = false;
                    }
                },
                () => _annotationService.CurrentCalibrationRatio > 0 && _annotationService.Mode == EditionMode.Edition);
        }

        public IMvxCommand ToggleCalibration
        {
            get => _toggleCalibration ??= new MvxCommand(
                () =>
                {
                    CalibrationMeasureState = !CalibrationMeasureState;
                },
                () => _annotationService.Mode == EditionMode.Edition);
        }

        public IMvxCommand ToggleLineMeasure
        {
            get => _toggleLineMeasure ??= new MvxCommand(
                () =>
                {
                    LineMeasureState = !LineMeasureState;
                    // When the tool is switched off, None is passed so no tool is kept selected.
                    UnselectAllAnnotationToolsExcept(LineMeasureState ? AnnotationType.LineMeasure : AnnotationType.None);
                    _annotationService.AddAnnotation(AnnotationType.LineMeasure, LineMeasureState ? AnnotationToolState.Selected : AnnotationToolState.Unselected, true);
                },
                () => _annotationService.CurrentCalibrationRatio > 0 && _annotationService.Mode == EditionMode.Edition);
        }

        public IMvxCommand ToggleAreaMeasure
        {
            get => _toggleAreaMeasure ??= new MvxCommand(
                () =>
                {
                    AreaMeasureState = !AreaMeasureState;
                    UnselectAllAnnotationToolsExcept(AreaMeasureState ? AnnotationType.AreaMeasure : AnnotationType.None);
                    _annotationService.AddAnnotation(AnnotationType.AreaMeasure, AreaMeasureState ? AnnotationToolState.Selected : AnnotationToolState.Unselected, true);
                },
                () => _annotationService.CurrentCalibrationRatio > 0 && _annotationService.Mode == EditionMode.Edition);
        }

        protected override bool CanToggleSelectColorCommand()
        {
            // Colour picking is refused while the selected group is not the default one, or while
            // any selected measure belongs to a non-default group.
            if (_annotationService.MeasureGroups
                                    .Trim()
                                    .ToList()
                                    .Any(it => it.Id == _annotationService.SelectedMeasureGroupId && !it.IsDefault)
                || _annotationService.SelectedAnnotations
                                     .Trim()
                                     .ToList()
                                     .Any(it => it.IsMeasure && !it.Group.IsDefault))
                return false;
            return true;
        }

        public void EnableAnnotationChangeMeasureGroupMode()
        {
            // If the groups panel was closed on entry, the disable step closes it again.
            _shouldCloseMeasureGroupState = !MeasureGroupsState;
            CloseOtherViews();

            // Measuring is switched on if it is off.
            if (!MeasureState)
            {
                ExecuteToggleMeasure(false);
            }
            // Saved so the disable step can restore the group mode.
            _shouldReturnMeasureMode = _annotationService.CurrentMeasureGroupMode;
            _annotationService.Mode = EditionMode.ChangingMeasureGroup;
            MeasureGroupsState = true;

            // Raised after the mode change so tool availability reflects ChangingMeasureGroup;
            // only touchable measures are then listed.
            RaiseAnnotationToolsCanExecuteChanged();
            RaiseMeasureToolsCanExecuteChanged();
            AnnotationViewModels.Clear();
            AnnotationViewModels.AddRange(_annotationService.TouchableMeasures);

            ShowChangeAnnotationMeasureGroupToast(true, true);
            _annotationManager.RedrawAll();
        }

        private async System.Threading.Tasks.Task DisableAnnotationChangeMeasureGroupMode(bool shouldSave = true)
        {
            // Multi-select is left first, falling back to Edition mode.
            if (MultiSelectState)
            {
                _annotationService.DisableMultiSelect(EditionMode.Edition);
            }

            ShowToast = false;

            // Edition mode is restored before raising can-execute and before the toggle below,
            // whose can-execute needs it.
            _annotationService.Mode = EditionMode.Edition;

            RaiseAnnotationToolsCanExecuteChanged();
            RaiseMeasureToolsCanExecuteChanged();
            AnnotationViewModels.Clear();

            if (MeasureGroupsState)
            {
                // A panel opened by the enable step is closed through the toggle, which also sets
                // Read mode; otherwise the saved group mode is restored.
                if (_shouldCloseMeasureGroupState)
                {
                    ToggleMeasureGroupsCommand.ExecuteIfPossible();
                }
                else
                {
                    _annotationService.CurrentMeasureGroupMode = _shouldReturnMeasureMode;
                }
            }

            // Group and layer changes are saved together or discarded together.
            if (shouldSave)
            {
                await _annotationService.SaveMeasureGroupChanges();
                await _annotationService.SaveAnnotationLayerChanges();
            }
            else
            {
                _annotationService.DiscardMeasureGroupChanges();
                _annotationService.DiscardAnnotationLayerChanges();
            }
            _annotationManager.RedrawAll();
        }

        private void UpdateSelectedMeasureColor()
        {
            // Only the first selected annotation counts; with no selection, or a default or
            // missing group, the colour is left as it is.
            var selectedAnnotation = _annotationService.SelectedAnnotations.FirstOrDefault();
            if (selectedAnnotation is not null)
            {
                if (selectedAnnotation.Group is not null && !selectedAnnotation.Group.IsDefault)
                {
                    _annotationService.SetSelectedColor(selectedAnnotation.Group.GroupColor.ToColor());
                } 
            }
        }
    }
}
