/*
 * Tracks which layer each annotation belongs to, lets pending layer moves be committed or rolled
 * back, and switches edition modes. Pending moves live in _annotationLayerChanges;
 * SaveAnnotationLayerChanges commits them and DiscardAnnotationLayerChanges rolls them back, and
 * both clear the list. Each layer's Annotations list is kept in step with an annotation's LayerId
 * through UpdateLayerViewModelAnnotationList. The Mode setter hides some layers when it enters a
 * layer-change mode and records them in _sharedLayersThatWerePutInvisible and
 * _publicDefaultLayersThatWerePutInvisible, and the next switch to Edition makes those layers
 * visible again. OnCollectionChanged rebuilds the derived layer lists (MyLayers, SharedLayers,
 * MyManageableLayersAndShared, PublicDefaultLayers) whenever the master layer collection changes.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Helpers;
using LannoDor.Core.Comparers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace LannoDor.Core.Services
{
    public partial class AnnotationService : IAnnotationService
    {
        /// <summary>
        /// Each pending change is looked up in AllAnnotations, and a change whose annotation is no
        /// longer there is dropped without notice. Moves are published before the awaited save, and
        /// the pending list is cleared only after AddOrUpdate returns, so an exception from the
        /// save leaves every change pending.
        /// </summary>
        public async Task SaveAnnotationLayerChanges()
        {
            var annotationsToSave = new List<Annotation>();
            var moves = new List<AnnotationLayerMove>();

            foreach (var annotationLayerChange in _annotationLayerChanges)
            {
                var annotation = AllAnnotations.FirstOrDefault(x => x.Id == annotationLayerChange.AnnotationId);
                if (annotation is not null)
                {
                    // Initialized annotations are neither persisted nor reported as moves, but
                    // their view model is still relocated below.
                    if (annotation.State is not AnnotationState.Initialized)
                    {
                        annotationsToSave.Add(annotation.ToAnnotation());
                        moves.Add(new AnnotationLayerMove(annotation, annotationLayerChange.OriginalLayerId));
                    }

                    // Runs for every annotation that is found, and does nothing when the view
                    // model already sits in the layer its LayerId names.
                    UpdateLayerViewModelAnnotationList(annotation.Id, annotation.LayerId);
                }
            }

            // When no change qualifies, subscribers get no notification at all rather than an
            // empty array.
            if (moves.Any())
            {
                _layerMovesSavedSubject.OnNext(moves.ToArray());
            }

            // Called even when no annotation qualified, in which case an empty array is passed.
            await AddOrUpdate(annotationsToSave.ToArray());
            _annotationLayerChanges.Clear();
        }

        /// <summary>
        /// Returns false and leaves the annotation untouched when no entry in AllLayers has
        /// layerId. Otherwise it sets LayerId and moves the view model. This method adds nothing to
        /// _annotationLayerChanges.
        /// </summary>
        public bool TryPlaceAnnotationInLayer(AnnotationViewModel annotation, Guid layerId)
        {
            // Ensure the target layer exists
            if (AllLayers.None(x => x.Id == layerId))
            {
                return false;
            }

            // Update the annotation's LayerId
            annotation.LayerId = layerId;

            // Update collections to reflect that move
            UpdateLayerViewModelAnnotationList(annotation.Id, layerId);

            return true;
        }

        /// <summary>
        /// Builds a view model for a stored annotation inside its layer. It returns false when the
        /// layer is not loaded, no document is open, or a grouped type has lost its group. It also
        /// returns true when the annotation is already listed, so "already there" counts as
        /// success.
        /// </summary>
        public bool TryRestoreAnnotationInLayer(Annotation annotation)
        {
            var layerViewModel = AllLayers.FirstOrDefault(x => x.Id == annotation.LayerId);
            var document = DocumentViewerViewModel?.DocumentItemViewModel?.Document;

            // The group is resolved before the checks because the new view model needs it.
            // IsGroupMissing then repeats the same lookup.
            var annotationGroup = FindAnnotationGroup(annotation);

            if (layerViewModel is null || document is null || IsGroupMissing(annotation))
            {
                return false;
            }

            // Only add if it's not already in the collection
            if (layerViewModel.Annotations.None(a => a.Id == annotation.Id))
            {
                var annotationViewModel = new AnnotationViewModel(annotation, annotationGroup, document);
                // Filter visibility is set before the add, so the item enters the collection
                // already hidden or shown as it should be.
                annotationViewModel.IsHiddenByFilter = FilterAnnotationForVisibility(annotationViewModel);
                layerViewModel.Annotations.Add(annotationViewModel);

                // Only a measure with a resolved group refreshes the measure groups and raises the
                // measure-added notification.
                if (annotationViewModel.IsMeasure && annotationGroup is not null)
                {
                    UpdateMeasureGroups(null, annotationGroup.Id, false, true);
                    _measureAnnotationAddedSubject.OnNext(annotationViewModel);
                }
            }

            return true;
        }

        /// <summary>
        /// CalibrationMeasure, the measure types and Pen look up a measure group by GroupId,
        /// StraightLine searches CountGroups, and every other type gets null. A GroupId that
        /// matches no group also gives null.
        /// </summary>
        private AnnotationGroup FindAnnotationGroup(Annotation annotation)
        {
            return annotation.AnnotationType switch
            {
                AnnotationType.CalibrationMeasure or
                AnnotationType.MeasureDepth or
                AnnotationType.MeasureLine or
                AnnotationType.MeasureArea or
                AnnotationType.Pen => FindMeasureGroup(annotation.GroupId)?.AnnotationGroup,

                AnnotationType.StraightLine => CountGroups.FirstOrDefault(g => g.Id == annotation.GroupId),

                _ => null,
            };
        }

        /// <summary>
        /// CalibrationMeasure is not in this type list, so its missing group never reports true.
        /// For example, a Pen whose GroupId matches no measure group gives true, and a type outside
        /// the list always gives false.
        /// </summary>
        public bool IsGroupMissing(Annotation annotation)
        {
            // First condition:
            // We're checking:
            // "Is this annotation a count/measure?"
            //
            // Second condition:
            // If it *is* one of these annotation types, then we need to ensure the associated AnnotationGroup
            // is actually present in the document.
            return (annotation.AnnotationType is AnnotationType.StraightLine or AnnotationType.MeasureLine or AnnotationType.Pen or AnnotationType.MeasureArea ||
                    annotation.AnnotationType is AnnotationType.MeasureDepth) &&
                   FindAnnotationGroup(annotation) is null;
        }

        /// <summary>
        /// Loaded layers whose id was asked for count as active without their IsActive flag being
        /// checked. When every id is loaded, or the input is empty, the database is not touched.
        /// Otherwise one query asks for all requested ids with IsActive set, and the results are
        /// unioned in. For example, with {A, B} where only A is loaded, the query covers A and B,
        /// and the result is A plus B if B is stored as active.
        /// </summary>
        public async Task<HashSet<Guid>> GetActiveLayerIds(IEnumerable<Guid> layerIds)
        {
            var ids = layerIds.Safe().Distinct().ToList();
            var activeIds = AllLayers.Select(l => l.Id).Where(ids.Contains).ToHashSet();

            if (ids.All(activeIds.Contains))
            {
                return activeIds;
            }

            var userDb = await GetUserDb();
            var layerRepo = await userDb.GetRepository<Layer>();

            var storedLayers = await layerRepo.List(l => ids.Contains(l.Id) && l.IsActive);

            activeIds.UnionWith(storedLayers.Select(l => l.Id));

            return activeIds;
        }

        /// <summary>
        /// Only the first layer whose list holds the id is touched. If no layer lists the
        /// annotation, nothing happens. If nextLayerId matches no layer, the annotation is removed
        /// from its current list and added to none, because the null target's id differs from the
        /// current one.
        /// </summary>
        private void UpdateLayerViewModelAnnotationList(Guid annotationId, Guid nextLayerId)
        {
            var currentLayerViewModel = AllLayers.FirstOrDefault(x => x.Annotations.Any(a => a.Id == annotationId));
            var nextLayerViewModel = AllLayers.FirstOrDefault(x => x.Id == nextLayerId);
            if (currentLayerViewModel?.Id != nextLayerViewModel?.Id)
            {
                var annotation = currentLayerViewModel?.Annotations.FirstOrDefault(x => x.Id == annotationId);
                if (annotation is not null)
                {
                    currentLayerViewModel?.Annotations.Remove(annotation);
                    nextLayerViewModel?.Annotations.Add(annotation);
                }
            }
        }

        /// <summary>
        /// Restores each annotation's original LayerId, searching MyAnnotations only. This method
        /// itself moves no view model between layer lists.
        /// </summary>
        public void DiscardAnnotationLayerChanges()
        {
            foreach (var annotationLayerChange in _annotationLayerChanges)
            {
                var annotation = MyAnnotations.FirstOrDefault(x => x.Id == annotationLayerChange.AnnotationId);
                if (annotation is not null)
                {
                    annotation.LayerId = annotationLayerChange.OriginalLayerId;
                }
            }

            _annotationLayerChanges.Clear();
        }

        /// <summary>
        /// Iterates over an array copy so that RemoveAnnotation may change MyAnnotations during the
        /// loop. The short-circuit order checks State first and null Points before Length. It
        /// expects each non-Initialized calibration measure to have at least one stroke, since
        /// First() throws on an empty sequence.
        /// </summary>
        public void DeleteInvalidCalibrationMeasures()
        {
            var measures = MyAnnotations.Where(a => a.AnnotationType == AnnotationType.CalibrationMeasure).ToArray();
            for (int i = 0; i < measures.Length; i++)
            {
                var annotation = measures[i];
                var isInvalidCalibrationMeasureAnnotation =
                    annotation.State == AnnotationState.Initialized ||
                    annotation.Strokes.First().Points is null ||
                    annotation.Strokes.First().Points.Length < 2;

                if (isInvalidCalibrationMeasureAnnotation)
                {
                    RemoveAnnotation(annotation);
                }
            }
        }

        public double MeasuredCalibration => _measuredCalibration;

        /// <summary>
        /// Assigning the current value does nothing, not even a redraw. A new value is published
        /// before any side effect, so subscribers see the new mode while layers are still
        /// unchanged. The mode-specific work follows, and the redraw comes last.
        /// </summary>
        public EditionMode Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    _editionModeSubject.OnNext(value);

                    if (_mode == EditionMode.Edition)
                    {
                        // Returning to Edition deselects everything, shows the recorded layers
                        // again, empties the viewer's annotation list, and drops Assign back to
                        // Read.
                        UnselectAnnotations(TouchableAnnotations);
                        RestoreVisibleLayers(SharedLayers, _sharedLayersThatWerePutInvisible);
                        RestoreVisibleLayers(PublicDefaultLayers, _publicDefaultLayersThatWerePutInvisible);
                        DocumentViewerViewModel?.AnnotationViewModels?.Clear();

                        if (CurrentMeasureGroupMode == MeasureGroupMode.Assign)
                        {
                            CurrentMeasureGroupMode = MeasureGroupMode.Read;
                        }
                    }
                    else if (_mode is EditionMode.MultipleSelection or EditionMode.ChangingAnnotationLayer or EditionMode.ChangingAnnotationPublicLayer or EditionMode.ChangingAnnotationLayerForCount or EditionMode.ChangingMeasureGroup or EditionMode.ChangingAnnotationLayerForMeasureGroup)
                    {
                        UnselectAnnotationTools();
                        if (_mode != EditionMode.MultipleSelection)
                        {
                            // When CanEditOtherAnnotations is false, shared layers the account
                            // cannot select and all public default layers are hidden; otherwise
                            // nothing is hidden and the record is empty. The record is overwritten
                            // on every entry into one of these modes except MultipleSelection.
                            _sharedLayersThatWerePutInvisible = !CanEditOtherAnnotations
                                ? HideVisibleLayers(SharedLayers.Where(l => !l.CanBeSelectedByUser(_accountService.Account.Id)))
                                : [];

                            _publicDefaultLayersThatWerePutInvisible = !CanEditOtherAnnotations
                                ? HideVisibleLayers(PublicDefaultLayers)
                                : [];
                        }

                        RefreshSelectedAnnotations();
                    }

                    // Checked after the branch above, so entering ChangingMeasureGroup both hides
                    // layers and switches to Assign.
                    if (_mode == EditionMode.ChangingMeasureGroup)
                    {
                        CurrentMeasureGroupMode = MeasureGroupMode.Assign;
                    }

                    _annotationManager.RedrawAll("Main");
                }
            }
        }

        /// <summary>
        /// Only layers visible at call time are hidden and returned. Layers that were already
        /// hidden are therefore never turned visible later by RestoreVisibleLayers.
        /// </summary>
        private IEnumerable<LayerViewModel> HideVisibleLayers(IEnumerable<LayerViewModel> layerCollection)
        {
            var layersThatWerePutInvisible = layerCollection.Where(x => x.IsVisible).ToArray();
            foreach (var layerViewModel in layersThatWerePutInvisible)
            {
                layerViewModel.IsVisible = false;
            }

            return layersThatWerePutInvisible;
        }

        /// <param name="layersThatWerePutInvisible">
        /// This is basically a list of layers that were visible before putting them on invisible mode.
        /// Once we set the edition mode to "edition" again, we need to restore the visibility of the
        /// layers that were previously visible.
        /// </param>
        /// <param name="layerCollection"> This is the collection where we should be looking for layers</param>
        private void RestoreVisibleLayers(IEnumerable<LayerViewModel> layerCollection, IEnumerable<LayerViewModel> layersThatWerePutInvisible)
        {
            // Layers are matched by Id in layerCollection rather than by the stored objects, and
            // only invisible ones are switched on. A layer no longer in the collection is skipped.
            foreach (var layerId in layersThatWerePutInvisible.Safe().Select(x => x.Id))
            {
                var layer = layerCollection.FirstOrDefault(x => x.Id == layerId && x.IsVisible == false);
                if (layer is not null)
                {
                    layer.IsVisible = true;
                }
            }
        }

        public void UnselectAnnotation(AnnotationViewModel annotation) => UnselectAnnotations([annotation]);

        /// <summary>
        /// Sets the "Unselected" state to the annotations that were selected before.
        /// </summary>
        /// <param name="annotations"> List of annotations that want to undo their selection state.</param>
        public void UnselectAnnotations(AnnotationViewModel annotation) => UnselectAnnotations(new[] { annotation });

        /// <summary>
        /// Calibration annotations are never deselected here. When nothing remains after filtering,
        /// the method returns before redrawing or refreshing the selection.
        /// </summary>
        public void UnselectAnnotations(IEnumerable<AnnotationViewModel> annotations)
        {
            var annotationsToDeselect = annotations.Where(a => a.AnnotationType != AnnotationType.Calibration).Trim().ToArray();
            if (annotationsToDeselect.None())
            {
                return;
            }

            foreach (var annotation in annotationsToDeselect)
            {
                annotation.SetState(AnnotationState.Unselected);
            }

            RedrawAnnotations(annotationsToDeselect);
            RefreshSelectedAnnotations();
        }

        /// <summary>
        /// A ratio from a selected measure annotation wins over the viewer's selected ratio, and
        /// with neither it falls back to 0.
        /// </summary>
        public decimal CurrentCalibrationRatio => GetRatioModelIfMeasureAnnotationIsSelected()?.Ratio ?? DocumentViewerViewModel?.SelectedRatio?.Ratio ?? 0;

        /// <summary>
        /// With no viewer or no selected ratio, this gives the UnitType value 0.
        /// </summary>
        public UnitType CurrentCalibrationUnitType => DocumentViewerViewModel?.SelectedRatio?.UnitType ?? 0;

        /// <summary>
        /// Returns the current measure mode.
        /// </summary>
        public DisplayUnitType CurrentDisplayUnitType => DocumentViewerViewModel?.DisplayMeasureMode ?? 0;

        public bool IsCalibrating
        {
            get => _isCalibrating;
            // On a phone the stored flag always stays false, whatever value is assigned.
            set => _isCalibrating = _deviceInfo.FormFactor != FormFactor.Phone && value;
        }

        /// <summary>
        /// On Add, owned layers go to MyLayers, and non-default ones among them also go to
        /// MyManageableLayersAndShared. Non-owned, non-default layers go to SharedLayers and the
        /// manageable list, and non-owned public defaults go to PublicDefaultLayers. A non-owned
        /// private default layer lands in no list. Replace and Move actions only reach the refresh
        /// at the end.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Computed before the action checks because it is also emitted at the end. For Remove
            // and Reset, NotifyCollectionChangedEventArgs leaves NewItems null.
            var newItems = (args.NewItems?.OfType<LayerViewModel>()).Safe().ToArray();
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                var layerViewModels = newItems.Where(x => x.IsOwner).ToArray();

                MyLayers.AddRange(layerViewModels);
                var manageableLayers = layerViewModels.Where(x => !x.IsPrivateDefault && !x.IsPublicDefault);

                MyManageableLayersAndShared.AddRange(manageableLayers);

                var sharedLayers = newItems.Where(x => !x.IsOwner && !x.IsPrivateDefault && !x.IsPublicDefault);
                SharedLayers.AddRange(sharedLayers);
                MyManageableLayersAndShared.AddRange(sharedLayers);

                var publicDefaultLayers = newItems.Where(x => !x.IsOwner && x.IsPublicDefault);
                PublicDefaultLayers.AddRange(publicDefaultLayers);
            }

            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                LayerViewModel[] oldItems = [.. args.OldItems.OfType<LayerViewModel>()];

                // Intersect with LayerViewModelComparer picks this list's own instances that match
                // removed items. ToArray snapshots them before removal, because removing while
                // Intersect is still enumerating the list would fail.
                var myLayersToRemove = MyLayers.Intersect(oldItems, new LayerViewModelComparer()).ToArray();
                foreach (var layerViewModel in myLayersToRemove)
                {
                    MyLayers.Remove(layerViewModel);
                }

                var sharedLayersToRemove = SharedLayers.Intersect(oldItems, new LayerViewModelComparer()).ToArray();
                foreach (var layerViewModel in sharedLayersToRemove)
                {
                    SharedLayers.Remove(layerViewModel);
                }

                var manageableLayersToRemove = MyManageableLayersAndShared.Intersect(oldItems, new LayerViewModelComparer()).ToArray();
                foreach (var layerViewModel in manageableLayersToRemove)
                {
                    MyManageableLayersAndShared.Remove(layerViewModel);
                }

                var publicDefaultLayersToRemove = PublicDefaultLayers.Intersect(oldItems, new LayerViewModelComparer()).ToArray();
                foreach (var layerViewModel in publicDefaultLayersToRemove)
                {
                    PublicDefaultLayers.Remove(layerViewModel);
                }
            }


            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                MyLayers.Clear();
                SharedLayers.Clear();
                MyManageableLayersAndShared.Clear();
                PublicDefaultLayers.Clear();

                _annotationManager.Reset("Main");
            }

            // Runs after every action, including actions not handled above.
            UpdateMeasureGroups();
            UpdateNbHiddenLayers();
            _layersSubject.OnNext(newItems);
        }

        /// <summary>
        /// Unselect annotation tools on the document viewer view model.
        /// </summary>
        public void UnselectAnnotationTools()
        {
            DocumentViewerViewModel?.UnselectAllAnnotationToolsExcept(AnnotationType.None);
        }

        /// <summary>
        /// Sets IsDirty on the passed layer object itself, then awaits Save on it.
        /// </summary>
        private async Task AddOrUpdate(Layer layer)
        {
            layer.IsDirty = true;
            await Save(layer);
        }
    }
}
