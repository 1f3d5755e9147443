/*
 * Manages the measure groups of the open document: it looks groups up, creates them, recolours
 * them, moves them between layers and reassigns measure annotations between them, and it has a
 * small smart-path permission helper. Group view models are kept in MeasureGroups, and most
 * changes are persisted through AddOrUpdateMeasureGroup or AddOrUpdate without being awaited.
 * Reassigning annotations is staged in _measureGroupChanges, which records each annotation's
 * original group and colour. SaveMeasureGroupChanges then persists and announces the staged
 * changes, or DiscardMeasureGroupChanges restores the originals. GetDefaultMeasureGroup creates a
 * default layer and group on demand when no existing one fits.
 */
using System.Diagnostics.Metrics;
using System.Diagnostics.Metrics;
using System.Runtime.CompilerServices;
using V = LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Client;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Client.Entities;
using System.Reactive.Linq;
using ViewerPopovers = LannoDor.Core.ViewModels.Viewer.Popovers;
using System.Runtime.Intrinsics.Arm;
using System.Drawing;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Client.Entities.Annotations;
using System.Collections.Immutable;
using Color = LannoDor.Client.Entities.Annotations.Color;

namespace LannoDor.Core.Services;

public partial class AnnotationService
{
    #region Measure Groups

    /// <summary>
    /// Returns null when no group in MeasureGroups has a matching Id.
    /// </summary>
    public MeasureGroupViewModel FindMeasureGroup(Guid? id) => MeasureGroups.FirstOrDefault(mg => mg.Id == id);

    /// <summary>
    /// Puts every measure that has no group, mine or shared, into the private default group,
    /// creating that group if needed, and then persists those annotations.
    /// </summary>
    private void InitializeMeasureGroups(Document document)
    {
        var defaultGroup = GetDefaultMeasureGroup();

        // The query is materialised before the loop, so the annotations sent to AddOrUpdate below
        // are the ones that had no group.
        var annotations = MyAnnotations.Concat(SharedAnnotations).Where(a => a.IsMeasure && a.Group == null).ToArray();
        
        foreach (var annotation in annotations)
        {
            annotation.Group = defaultGroup;
        }

        // The save is not awaited, so this method returns before the backend has the new group
        // assignments.
        AddOrUpdate(annotations.Select(a => a.ToAnnotation()).ToArray(), false, false).FireAndForget();
    }

    /// <summary>
    /// The group is matched on its AnnotationGroup.Id. Its data, its touchable measures and their
    /// layer view models are all moved to the new layer and saved together, and the target layer
    /// then becomes the selected one.
    /// </summary>
    public void ChangeSelectedMeasureGroupToLayer(Guid annotationGroupId, Guid layerId)
    {
        var measureGroupVM = MeasureGroups.FirstOrDefault(mg => mg.AnnotationGroup.Id == annotationGroupId);
        if (measureGroupVM == null)
            return;

        measureGroupVM.AnnotationGroup.LayerId = layerId;

        var annotations = TouchableMeasures.Where(a => a.Group.Id == measureGroupVM.Id).ToArray();
        UpdateGroupAnnotationViewModelsLayer(annotations, layerId);

        AddOrUpdateMeasureGroup(measureGroupVM, annotations.Select(a => a.ToAnnotation()).ToArray()).FireAndForget();

        // Only the layer whose Id equals layerId stays selected; if no layer matches, every layer
        // ends up deselected.
        foreach (var layer in AllLayers)
        {
            layer.IsSelected = layer.Id == layerId;
        }
    }

    public Task DeleteMeasureGroup(Guid groupId) => DeleteAnnotationGroupByUser(groupId);

    /// <summary>
    /// The group colour is stored as an int. Only measures found in MyLayers are recoloured and
    /// saved, so group members that live outside my layers keep their colour.
    /// </summary>
    public void SetMeasureGroupColor(Guid id, Color color)
    {
        var measureGroup = MeasureGroups.FirstOrDefault(g => g.Id == id);
        if (measureGroup == null)
            return;

        measureGroup.AnnotationGroup.GroupColor = color.ToInt();
        AddOrUpdateMeasureGroup(measureGroup).FireAndForget();

        // Default groups never change the selected colour, and a non-default group changes it only
        // when it is the currently selected group.
        if (!measureGroup.IsDefault && measureGroup.Id == SelectedMeasureGroupId)
            SetSelectedColor(color);

        var annotations = new List<Annotation>();

        foreach (var it in MyLayers.SelectMany(it => it.Annotations))
        {
            if (it.IsMeasure && it.Group?.Id == measureGroup.Id)
            {
                it.Color = color;
                annotations.Add(it.ToAnnotation());
            }
        }

        AddOrUpdate(annotations.ToArray(), false, false).FireAndForget();
    }

    /// <summary>
    /// Candidates are active default groups owned by the current account in this document and
    /// project, each paired with its layer from MyLayers. The first candidate whose layer has the
    /// requested private or public default flag is used.
    /// </summary>
    public AnnotationGroup GetDefaultMeasureGroup(bool privateDefault = true)
    {
        var measureGroups = MeasureGroups.ToArray();
        var myLayers = MyLayers.ToArray();
        var measureGroupsAndLayers =
            measureGroups
            .Select(g => g.AnnotationGroup)
            .Where(c => c.IsActive && c.IsDefault && c.OwnerId == _accountService.Account.Id && c.ProjectId == _document.ProjectId && c.DocumentId == _document.Id)
            .Select(c => new
            {
                AnnotationGroup = c,
                Layer = myLayers.FirstOrDefault(it2 => it2.Id == c.LayerId)
            });

        var defaultGroup = privateDefault
            ? measureGroupsAndLayers.FirstOrDefault(it => it.Layer?.IsPrivateDefault ?? false)?.AnnotationGroup
            : measureGroupsAndLayers.FirstOrDefault(it => it.Layer?.IsPublicDefault ?? false)?.AnnotationGroup;

        // A found group is dropped when its layer exists but no longer carries the requested
        // default flag, which makes the fallback below build a new one.
        if (defaultGroup != null)
        {
            var layer = myLayers.FirstOrDefault(it => it.Id == defaultGroup.LayerId);

            var layerAndGroupMatch = privateDefault ? layer.IsPrivateDefault : layer.IsPublicDefault;
            if (layer != null && !layerAndGroupMatch)
                defaultGroup = null;
        }

        // Fallback: the method reuses the first layer with the requested default flag, or creates
        // one for the current page. It then builds a default group with colour 0 and an empty
        // name, owned by that layer's owner.
        if (defaultGroup == null)
        {
            var defaultLayer = myLayers.FirstOrDefault(it => (privateDefault && it.IsPrivateDefault) || (!privateDefault && it.IsPublicDefault));
            if (defaultLayer == null)
            {
                var newLayerData = CreateDefaultLayer(privateDefault, _page);
                defaultLayer = new LayerViewModel(new LayerFull(newLayerData), DocumentViewerViewModel.Document,
                    () => DocumentViewerViewModel.UsersInProject, true);
                AllLayers.Add(defaultLayer);
            }

            defaultGroup = new AnnotationGroup
            {
                Id = Guid.NewGuid(),
                IsActive = true,
                IsDefault = true,
                DocumentId = _document.Id,
                ProjectId = _document.ProjectId,
                GroupColor = 0,
                GroupName = string.Empty,
                GroupType = AnnotationGroupType.Measure,
                LayerId = defaultLayer.Id,
                OwnerId = defaultLayer.OwnerId
            };
            var group = new MeasureGroupViewModel(defaultGroup);

            // AddOrUpdateMeasureGroup adds the view model to MeasureGroups before its first await,
            // so the new group is already listed when this method returns.
            AddOrUpdateMeasureGroup(group).FireAndForget();
        }

        return defaultGroup;
    }

    /// <summary>
    /// A non-default group's colour becomes the selected colour only when forced or in Assign mode.
    /// The id is published last, so subscribers see the colour that has already been updated.
    /// </summary>
    public void SetSelectedMeasureGroup(Guid? id, bool forceSetColor = false)
    {
        SelectedMeasureGroupId = id;

        if (MeasureGroups.FirstOrDefault(it => it.Id == id)?.AnnotationGroup is { } selectedGroup &&
            !selectedGroup.IsDefault &&
            (forceSetColor || CurrentMeasureGroupMode == MeasureGroupMode.Assign))
            SetSelectedColor(selectedGroup.GroupColor.ToColor());

        _selectedMeasureGroupsSubject.OnNext(id);
    }

    public void ChangeSelectedAnnotationsToMeasureGroup(Guid groupId)
    {
        ChangeMeasureAnnotationsToGroup(groupId, SelectedMeasureAnnotations);
    }

    public MeasureGroupViewModel CreateAnnotationGroup(Guid projectId, Guid documentId, string name)
    {
        // When no layer is selected, the group goes to the private default layer, and it takes the
        // current SelectedColor as its colour.
        var selectedLayer = SelectedLayer ?? GetPrivateDefault();

        var measureGroup = new AnnotationGroup
        {
            Id = Guid.NewGuid(),
            GroupName = name,
            DocumentId = documentId,
            ProjectId = projectId,
            GroupColor = SelectedColor.ToInt(),
            GroupType = AnnotationGroupType.Measure,
            IsActive = true,
            LayerId = selectedLayer.Id,
            OwnerId = _accountService.Account.Id
        };
        var group = new MeasureGroupViewModel(measureGroup);
        // The group is in MeasureGroups when this call returns, because the Add runs synchronously
        // before the save is awaited.
        AddOrUpdateMeasureGroup(group).FireAndForget();

        return group;
    }

    public async Task AddOrUpdateMeasureGroup(MeasureGroupViewModel group, Annotation[] annotations = null)
    {
        // The Id check keeps repeated calls for the same group from adding a duplicate view model.
        if (!MeasureGroups.Any(g => g.Id == group.Id))
        {
            MeasureGroups.Add(group);
        }

        await AddOrUpdateAnnotationGroupAndItsAnnotations(group.AnnotationGroup, annotations);
    }

    /// <summary>
    /// Stages a group change: the annotations first move to the target group's layer, then each
    /// measure is reassigned. An annotation is recorded once, with its first original group. For
    /// example, a measure moved from A to B is recorded with A; moving it on to C keeps A; moving
    /// it back to A removes the record, because there is nothing left to save.
    /// </summary>
    private void ChangeMeasureAnnotationsToGroup(Guid groupId, IEnumerable<AnnotationViewModel> annotations)
    {
        var group = MeasureGroups.FirstOrDefault(it => it.Id == groupId);
        if (group == null)
            return;

        var annotationGroup = group.AnnotationGroup;

        // The target group is always refreshed, together with the original group of each newly
        // recorded annotation.
        var changedGroupsIds = new List<Guid>(new[] { annotationGroup.Id });

        ChangeAnnotationsToLayer(annotationGroup.LayerId, annotations);

        foreach (var annotation in annotations.Where(a => a.IsMeasure))
        {
            var groupChange = _measureGroupChanges.FirstOrDefault(x => x.AnnotationId == annotation.Id);
            if (groupChange != null)
            {
                if (groupChange.OriginalGroupId == groupId)
                    _measureGroupChanges.Remove(groupChange);
            }
            else
            {
                // The original colour is captured through ToAnnotation before Group is reassigned
                // below.
                _measureGroupChanges.Add(new AnnotationGroupChange { AnnotationId = annotation.Id, OriginalGroupId = annotation.Group.Id, OriginalColor = annotation.ToAnnotation().Color });
                changedGroupsIds.AddDistinct(annotation.Group.Id);
            }

            annotation.Group = annotationGroup;
        }

        foreach (var changedGroupId in changedGroupsIds)
        {
            UpdateMeasureGroups(groupId: changedGroupId);
        }

    }

    /// <summary>
    /// Pending annotations from changing Measure group are observable (AnnotationProperty.MeasureGroup) and savable (to backend). THIS DOES NOT SAVE OTHER ANNOTATION PROPERTIES
    /// </summary>
    public async Task SaveMeasureGroupChanges()
    {
        var annotationsToSave = new List<Annotation>();
        var before = new List<Annotation>();

        // Changes for annotations that are no longer touchable measures are skipped, but the Clear
        // at the end still drops them.
        foreach (var gc in _measureGroupChanges)
        {
            var annotation = TouchableMeasures.FirstOrDefault(x => x.Id == gc.AnnotationId);
            if (annotation == null)
                continue;

            // A pending layer change for the same annotation is consumed here, so that its
            // original layer can go into the before snapshot.
            var layerChange = _annotationLayerChanges.FirstOrDefault(x => x.AnnotationId == annotation.Id);
            if (layerChange != null)
            {
                _annotationLayerChanges.Remove(layerChange);
                UpdateLayerViewModelAnnotationList(annotation.Id, annotation.LayerId);
            }

            // Annotations still in the Initialized state are neither announced nor saved, although
            // any layer change for them has already been consumed.
            if (annotation.State == AnnotationState.Initialized)
                continue;

            _measureAnnotationGroupChangedSubject.OnNext(annotation);
            annotationsToSave.Add(annotation.ToAnnotation());
            // The before snapshot is the current annotation with its group, layer and colour
            // replaced by the recorded originals, which pairs each entry with the matching entry
            // in annotationsToSave.
            var originalAnnotation = annotation.ToAnnotation();
            originalAnnotation.GroupId = gc.OriginalGroupId;
            originalAnnotation.LayerId = layerChange?.OriginalLayerId ?? annotation.LayerId;
            originalAnnotation.Color = gc.OriginalColor;
            before.Add(originalAnnotation);
        }
       

        // The notification goes out before the save; if AddOrUpdate throws, the staged changes are
        // not cleared.
        NotifyAnnotationPropertiesChanged(new AnnotationPropertyChange(AnnotationProperty.MeasureGroup, before.ToArray(), annotationsToSave.ToArray(), null));

        await AddOrUpdate(annotationsToSave.ToArray(), false, false);

        _measureGroupChanges.Clear();
    }

    /// <summary>
    /// Changes annotations own group back to their original one
    /// </summary>
    public void DiscardMeasureGroupChanges()
    {
        if (_measureGroupChanges.None()) return;

        var changedGroupIds = new List<Guid>();
        foreach (var measureGroupChange in _measureGroupChanges)
        {
            // Only MyAnnotations are searched, so a recorded annotation that is not in that set
            // keeps its new group, while its record is still cleared.
            var annotation = MyAnnotations.FirstOrDefault(x => x.Id == measureGroupChange.AnnotationId);
            if (annotation != null)
            {
                changedGroupIds.AddDistinctRange(new[] { annotation.Group.Id, measureGroupChange.OriginalGroupId });
                // The original group must still be in MeasureGroups, because First throws
                // InvalidOperationException otherwise.
                annotation.Group = MeasureGroups.First(it => it.Id == measureGroupChange.OriginalGroupId).AnnotationGroup;
                // Colour is reset from the recorded OriginalColor, so a measure whose colour
                // differed from its group's comes back with its own colour.
                annotation.Color = measureGroupChange.OriginalColor.ToColor();
            }
        }
        _measureGroupChanges.Clear();

        foreach (var changedGroupId in changedGroupIds)
        {
            UpdateMeasureGroups(groupId: changedGroupId);
        }
    }

    /// <summary>
    /// Removes every group whose LayerId is among layerIds and returns their data models to the
    /// caller.
    /// </summary>
    private AnnotationGroup[] RemoveMeasureGroupsForLayers(Guid[] layerIds)
    {
        var removedGroups = MeasureGroups.Where(g => layerIds.Any(id => id == g.LayerId)).ToArray();
        MeasureGroups.RemoveRange(removedGroups);
        return removedGroups.Select(g => g.AnnotationGroup).ToArray();
    }

    /// <summary>
    /// Every touchable measure recomputes how its units are displayed.
    /// </summary>
    public void UpdateMeasureUnitDisplayMode() => TouchableAnnotations.Where(a => a.IsMeasure).Do(a => a.Measure.UpdateUnitDisplayMode());

    public void ClearMeasuresFromClipboard(Guid exceptDocumentId)
    {
        if (CopiedAnnotations.None()) return;

        // Measures copied from the document whose id is exceptDocumentId, and all non-measure
        // annotations, stay on the clipboard.
        CopiedAnnotations.RemoveAll(a => a.IsMeasure && a.DocumentId != exceptDocumentId);
    }

    #endregion

    #region smart path

    public bool CanEditSmartPathSnapshots => _projectRole.CanEditSmartPathSnapshots();

    public async Task ChangeSmartPathPermission(Guid projectId, Guid takeoffSnapshotId, PermissionType permission)
    {
        // The method returns silently when the snapshot cannot be fetched, and it sends an update
        // only when the permission actually differs.
        var takeoffSnapshot = await _smartPathService.GetTakeoffSnapshot(projectId, takeoffSnapshotId);
        if (takeoffSnapshot == null)
            return;

        // update only what is necessary
        if (takeoffSnapshot.PermissionType != permission)
        {
            takeoffSnapshot.PermissionType = permission;
            await _smartPathService.UpdateTakeoffSnapshot(takeoffSnapshot);
        }
    }
    #endregion
}
