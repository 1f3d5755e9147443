/*
 * Manages annotation groups, the count and measure groups that bind annotations together, and
 * keeps three copies of each group in step: the user database, the in-memory CountGroups and
 * MeasureGroups collections, and the annotation view models on the layers. Group deletion is soft:
 * a group and its annotations are marked inactive and dirty rather than erased, and the
 * still-active annotations are handed back so a later restore can re-add them. Database writes set
 * IsDirty before saving, and SyncUp then pushes the dirty rows. Count-mode state, which is the
 * selected count, the pause flag and count change events, is published to observers through
 * subjects.
 */
namespace LannoDor.Core.Services
{
    #region Using Directives

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
    using Unit = System.Reactive.Unit;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;

    using Client.Entities;
    using Client.Entities.Annotations;
    using Client.Entities.SmartPath;
    using Client.Exceptions;
    using Client.Extensions;
    using Client.Helpers;
    using Client.Interfaces;

    using Database;

    using Diacritics.Extensions;

    using Extensions;

    using Interfaces;


    using Logging;


    using MvvmCross.Base;
    using MvvmCross.Localization;
    using MvvmCross.Plugin.Messenger;

    using Newtonsoft.Json;

    using PlatformIntegrations;


    using Settings;

    using ViewModels;
    using ViewModels.Annotations;
    using ViewModels.Editor;
    using ViewModels.Viewer;
    using ViewModels.Viewer.Popovers;


    #endregion


    public partial class AnnotationService : IAnnotationService
    {
        private Document _document;

        private int _page;

        private bool _projectDisablePublicDefaultLayer;

        private readonly IMvxMainThreadAsyncDispatcher _dispatcher;

        private readonly IAnnotationManager _annotationManager;

        private readonly IAccountService _accountService;

        private readonly IDocumentService _documentService;

        private readonly IDocumentServiceClient _documentServiceClient;

        private readonly IDatabaseService _db;

        private readonly ILogger _logger;

        private readonly IProjectService _projectService;

        private readonly IMvxMessenger _messenger;

        private readonly IDeviceInfo _deviceInfo;

        private readonly IContextMenuService _contextMenuService;

        private readonly IDocumentSettingService _documentSettingService;

        private readonly IFolderLayerService _folderLayerService;

        private readonly IConnectivityService _connectivityService;

        private readonly ILoadingOverlay _loadingOverlay;

        private readonly IMvxLanguageBinder _languageBinder;

        private readonly IAsyncAlert _asyncAlert;

        private readonly ISmartPathService _smartPathService;

        private readonly IFeatureService _featureService;

        private readonly IWorkflowService _workflowService;

        private readonly ISubject<Client.Entities.Annotations.Color> _colorSelectedSubject;

        private readonly ISubject<EditionMode> _editionModeSubject;

        private Account _lastAccount;

        private double _measuredCalibration;

        private IEnumerable<LayerViewModel> _sharedLayersThatWerePutInvisible;

        private IEnumerable<LayerViewModel> _publicDefaultLayersThatWerePutInvisible;

        private EditionMode _mode;

        private bool _isCalibrating;

        private string _lastTouchId;

        private int _straightLineDrawingSensitivity;

        private AnnotationViewModel _focusedAnnotation;

        /// <summary>
        /// Held weakly so this service does not keep the layers view model alive after its screen
        /// is gone; callers must handle a target that has already been collected.
        /// </summary>
        private WeakReference<SimpleLayersViewModel> _currentSimpleLayersViewModel;

        private WeakReference<ITextAccessoryViewModel> WeakAccessory;

        private MeasureGroupMode _currentMeasureGroupMode;


        /// <summary>
        /// Lists twenty annotation types for WPF; the iOS and Android lists below hold the same
        /// twenty types in a different order, so adding a type means editing all three.
        /// </summary>
        public static AnnotationType[] WPF_Implemented_Annotations = new[]
        {
            AnnotationType.Cloud,
            AnnotationType.Circle,
            AnnotationType.FreeCloud,
            AnnotationType.Square,
            AnnotationType.Arrow,
            AnnotationType.Polyline,
            AnnotationType.Highlight,
            AnnotationType.FilledPolygon,
            AnnotationType.Stamp,
            AnnotationType.Callout,
            AnnotationType.Text,
            AnnotationType.Count,
            AnnotationType.VolumeMeasurement,
            AnnotationType.PolylineMeasurement,
            AnnotationType.PolygonAreaMeasurement,
            AnnotationType.SmartPathAnnotation,
            AnnotationType.Signature,
            AnnotationType.Polygon,
            AnnotationType.Tag,
            AnnotationType.Reference
        };

        /// <summary>
        /// This list and the three platform estimate lists each hold the same seven SmartPath
        /// types, only ordered differently.
        /// </summary>
        public static SmartPathAnnotationType[] SmartPath3_Estimate_Annotations = new[]
        {
            SmartPathAnnotationType.Area,
            SmartPathAnnotationType.Line,
            SmartPathAnnotationType.Count,
            SmartPathAnnotationType.Rectangle,
            SmartPathAnnotationType.Ellipse,
            SmartPathAnnotationType.Polygon,
            SmartPathAnnotationType.Callout
        };

        public static SmartPathAnnotationType[] WPF_Implemented_Estimate_Annotations = new[]
        {
            SmartPathAnnotationType.Count,
            SmartPathAnnotationType.Line,
            SmartPathAnnotationType.Area,
            SmartPathAnnotationType.Rectangle,
            SmartPathAnnotationType.Ellipse,
            SmartPathAnnotationType.Polygon,
            SmartPathAnnotationType.Callout
        };

        public static AnnotationType[] iOS_Implemented_Annotations = new[]
        {
            AnnotationType.Text,
            AnnotationType.Square,
            AnnotationType.Highlight,
            AnnotationType.Count,
            AnnotationType.Arrow,
            AnnotationType.VolumeMeasurement,
            AnnotationType.PolylineMeasurement,
            AnnotationType.PolygonAreaMeasurement,
            AnnotationType.Cloud,
            AnnotationType.Circle,
            AnnotationType.Polyline,
            AnnotationType.Stamp,
            AnnotationType.Signature,
            AnnotationType.FreeCloud,
            AnnotationType.Callout,
            AnnotationType.SmartPathAnnotation,
            AnnotationType.FilledPolygon,
            AnnotationType.Polygon,
            AnnotationType.Tag,
            AnnotationType.Reference
        };

        public static SmartPathAnnotationType[] iOS_Implemented_Estimate_Annotations = new[]
        {
            SmartPathAnnotationType.Rectangle,
            SmartPathAnnotationType.Line,
            SmartPathAnnotationType.Count,
            SmartPathAnnotationType.Callout,
            SmartPathAnnotationType.Ellipse,
            SmartPathAnnotationType.Area,
            SmartPathAnnotationType.Polygon
        };

        public static AnnotationType[] Android_Implemented_Annotations = new[]
        {
            AnnotationType.Text,
            AnnotationType.Square,
            AnnotationType.Highlight,
            AnnotationType.Count,
            AnnotationType.Arrow,
            AnnotationType.VolumeMeasurement,
            AnnotationType.PolylineMeasurement,
            AnnotationType.PolygonAreaMeasurement,
            AnnotationType.Cloud,
            AnnotationType.Circle,
            AnnotationType.Polyline,
            AnnotationType.Callout,
            AnnotationType.Stamp,
            AnnotationType.Signature,
            AnnotationType.FreeCloud,
            AnnotationType.SmartPathAnnotation,
            AnnotationType.FilledPolygon,
            AnnotationType.Polygon,
            AnnotationType.Tag,
            AnnotationType.Reference
        };

        public static SmartPathAnnotationType[] Android_Implemented_Estimate_Annotations = new[]
        {
            SmartPathAnnotationType.Rectangle,
            SmartPathAnnotationType.Line,
            SmartPathAnnotationType.Count,
            SmartPathAnnotationType.Ellipse,
            SmartPathAnnotationType.Area,
            SmartPathAnnotationType.Polygon,
            SmartPathAnnotationType.Callout
        };

        /// <summary>
        /// Tracks the sync-down task in progress, so its state can be checked before another sync
        /// starts.
        /// </summary>
        private Task _currentSyncDown;

        /// <summary>
        /// Tracks the sync-up task in progress, in the same way as the sync-down task above.
        /// </summary>
        private Task _currentSyncUp;


        private async Task AddOrUpdateAnnotationGroupAndItsAnnotations(AnnotationGroup group,
                                                                       Annotation[] annotations = null)
        {
            var userDb = await GetUserDb();
            var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();

            // Marked dirty before saving, so the following SyncUp sends the group to the server.
            group.IsDirty = true;
            await annotationGroupRepo.InsertOrUpdate(group);
            // skipSyncUp stops the annotation save from syncing on its own, so group and
            // annotations go up together in the single SyncUp below.
            await AddOrUpdate(annotations, skipSyncUp: true);
            await SyncUp();
        }

        /// <summary>
        /// Soft-deletes a group found on any loaded layer and returns the annotations that were
        /// still active, so a caller can restore exactly what it removed.
        /// </summary>
        private async Task<Annotation[]> RemoveAnnotationGroup(AnnotationGroup group)
        {
            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();
            var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();
            var layer = AllLayers.FirstOrDefault(l => l.Id == group.LayerId);

            // The group's layer may not be loaded; the database work still runs when it is
            // missing.
            if (layer != null)
            {
                // Materialised with ToArray first, because removing from layer.Annotations while
                // it is being enumerated would fail.
                var annotationViewModelsToRemoveFromLayer = layer.Annotations.Where(g => g?.Group?.Id == group.Id)
                                                                 .ToArray();
                layer.Annotations.RemoveRange(annotationViewModelsToRemoveFromLayer);
            }

            group.IsDirty = true;
            group.IsActive = false;
            await annotationGroupRepo.Update(group);
            var annotationsToDelete = (await annotationRepo.List(x => x.GroupId == group.Id)).ToArray();
            // Taken as an array before Remove runs, so the returned set shows which annotations
            // were active before the removal, not after.
            var activeAnnotations = annotationsToDelete.Where(a => a.IsActive).ToArray();
            await Remove(annotationsToDelete);
            return activeAnnotations;
        }

        public IObservable<Services.Entities.AnnotationGroupDeletion> ObserveAnnotationGroupDeletedByUser() =>
            _annotationGroupDeletedByUserSubject;

        /// <summary>
        /// The group is looked up before RemoveCountOrMeasureGroup runs, because that call takes it
        /// out of CountGroups and MeasureGroups and a later lookup would return null.
        /// </summary>
        private async Task DeleteAnnotationGroupByUser(Guid groupId)
        {
            var group = FindCountOrMeasureGroup(groupId);
            var annotations = await RemoveCountOrMeasureGroup(groupId);

            // No deletion event is sent when the group was not loaded or is missing from the
            // database; in that second case RemoveCountOrMeasureGroup returns null.
            if (group != null && annotations != null)
            {
                _annotationGroupDeletedByUserSubject.OnNext(
                    new Services.Entities.AnnotationGroupDeletion(group, annotations));
            }
        }

        /// <summary>
        /// Checks count groups first, then measure groups, and returns null when the id is in
        /// neither.
        /// </summary>
        private AnnotationGroup FindCountOrMeasureGroup(Guid groupId)
        {
            var group = CountGroups.FirstOrDefault(g => g.Id == groupId);

            if (group == null)
            {
                group = FindMeasureGroup(groupId)?.AnnotationGroup;
            }

            return group;
        }

        /// <summary>
        /// Removes the id from both in-memory collections, since it is not known which one holds
        /// it, then soft-deletes the stored group and its annotations.
        /// </summary>
        public async Task<Annotation[]> RemoveCountOrMeasureGroup(Guid groupId)
        {
            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();
            var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();

            var countToRemove = CountGroups.FirstOrDefault(g => g.Id == groupId);
            if (countToRemove != null)
            {
                CountGroups.Remove(countToRemove);
            }

            var measureGroupToRemove = MeasureGroups.FirstOrDefault(g => g.Id == groupId);
            if (measureGroupToRemove != null)
            {
                MeasureGroups.Remove(measureGroupToRemove);
            }

            var group = await annotationGroupRepo.Get(groupId);

            // Returns null without touching annotations when the group is not in the database,
            // even though any in-memory copy has already been removed above.
            if (group == null)
            {
                return null;
            }

            group.IsDirty = true;
            group.IsActive = false;

            await annotationGroupRepo.Update(group);

            // All annotations of the group are listed, inactive ones included, so every one is
            // handed to Remove; only the active ones are returned.
            var annotationsToDelete = (await annotationRepo.List(x => x.GroupId == group.Id)).ToArray();
            var activeAnnotations = annotationsToDelete.Where(a => a.IsActive).ToArray();

            await Remove(annotationsToDelete);
            return activeAnnotations;
        }

        /// <summary>
        /// Reverses RemoveCountOrMeasureGroup using the group and annotations it returned; the
        /// result is false when the group is already loaded, which keeps duplicates out of the
        /// collections.
        /// </summary>
        public async Task<bool> RestoreCountOrMeasureGroup(AnnotationGroup group,
                                                           Annotation[] annotations)
        {
            if (FindCountOrMeasureGroup(group.Id) != null)
            {
                return false;
            }

            var userDb = await GetUserDb();
            var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();
            group.IsActive = true;
            group.IsDirty = true;
            await annotationGroupRepo.InsertOrUpdate(group);
            // Any group type other than Count is treated as a measure group and wrapped in a
            // MeasureGroupViewModel.
            if (group.GroupType == AnnotationGroupType.Count)
            {
                CountGroups.Add(group);
            }
            else
            {
                MeasureGroups.Add(new MeasureGroupViewModel(group));
            }

            // Each annotation is reactivated before it is put back on its layer, so the restored
            // view model and the saved row both show it as active.
            foreach (var annotation in annotations)
            {
                annotation.IsActive = true;
                TryRestoreAnnotationInLayer(annotation);
            }

            // Called without skipSyncUp, so this save may sync on its own before the explicit
            // SyncUp below.
            await AddOrUpdate(annotations);
            await SyncUp();
            return true;
        }

        /// <summary>
        /// Soft-deletes every count and measure group that belongs to the given layers in one batch
        /// update; the annotations themselves are not changed here.
        /// </summary>
        private async Task RemoveAnnotationGroups(Layer[] layers)
        {
            var userDb = await GetUserDb();
            var annotationGroupRepository = await userDb.GetRepository<AnnotationGroup>();

            var layerIds = layers.Select(l => l.Id).ToArray();
            // The Remove…ForLayers helpers take the groups out of the in-memory collections and
            // return them, and the concatenated array is then marked and saved.
            var groupsToRemove = RemoveCountGroupsForLayers(layerIds)
                                .Concat(RemoveMeasureGroupsForLayers(layerIds))
                                .ToArray();

            foreach (var annotationGroup in groupsToRemove)
            {
                annotationGroup.IsActive = false;
                annotationGroup.IsDirty = true;
            }

            await annotationGroupRepository.UpdateAll(groupsToRemove);
        }

        /// <summary>
        /// Moves each view model to the new layer and updates the layer lists by id, so the
        /// annotation leaves its old layer's list and joins the new one.
        /// </summary>
        private void UpdateGroupAnnotationViewModelsLayer(AnnotationViewModel[] annotations,
                                                          Guid layerId)
        {
            foreach (var annotationViewModel in annotations)
            {
                annotationViewModel.LayerId = layerId;
                UpdateLayerViewModelAnnotationList(annotationViewModel.Id, layerId);
            }
        }


        public bool IsCountPaused { get; private set; } = false;

        /// <summary>
        /// An explicit value sets the pause state; with null the state flips, so false becomes true
        /// and true becomes false.
        /// </summary>
        public void TogglePauseCount(bool? forcedValue = null)
        {
            if (forcedValue.HasValue)
            {
                IsCountPaused = forcedValue.Value;
            }
            else IsCountPaused = !IsCountPaused;
        }

        /// <summary>
        /// False when no document viewer is attached.
        /// </summary>
        public bool IsCountMode => DocumentViewerViewModel?.IsCountMode ?? false;

        public void NotifyCountUpdated(Guid countId,
                                       int delta)
        {
            _subjectNotifyCountUpdated.OnNext(new GroupChangedArgs {Delta = delta, GroupId = countId});
        }

        public IObservable<AnnotationGroup> CountInfoUpdated()
        {
            return _layersForAnnotationGroupUpdated;
        }

        public void ChangeSelectedCountGroupToLayer(Guid annotationGroupId,
                                                    Guid layerId)
        {
            // An unknown group id makes the whole call do nothing.
            var annotationGroup = CountGroups.FirstOrDefault(p => p.Id == annotationGroupId);
            if (annotationGroup == null)
            {
                return;
            }

            annotationGroup.LayerId = layerId;
            // Only touchable annotations are moved, matched by group id.
            var countAnnotations = TouchableAnnotations.Where(p => p.Group?.Id == annotationGroup.Id).ToArray();
            UpdateGroupAnnotationViewModelsLayer(countAnnotations, layerId);

            // Saving runs without being awaited, so the layer selection and the event below happen
            // at once and any save failure does not reach this caller.
            AddOrUpdateCountGroupAndItsAnnotations(annotationGroup,
                                                   countAnnotations.Select(p => p.ToAnnotation())
                                                                   .ToArray())
               .FireAndForget();

            // Leaves the target layer as the only selected layer.
            foreach (var layer in AllLayers)
            {
                layer.IsSelected = layer.Id == layerId;
            }

            // Sent on the same subject that CountInfoUpdated exposes, so its subscribers learn of
            // the layer change.
            _layersForAnnotationGroupUpdated.OnNext(annotationGroup);
        }

        public IObservable<GroupChangedArgs> ObserveCountUpdated()
        {
            return _subjectNotifyCountUpdated;
        }

        public void NotifyCountsChanged()
        {
            _countsChanged.OnNext();
        }

        public IObservable<Unit> ObserveCountsChanged()
        {
            return _countsChanged;
        }

        public CountItemViewModel SelectedCountViewModel { get; private set; } = null;

        public void SetSelectedCountViewModel(CountItemViewModel countViewModel)
        {
            SelectedCountViewModel = countViewModel;
        }

        public void ExitSelectedGroup()
        {
            SelectedCountViewModel = null;
            IsCountPaused = false;
        }

        /// <summary>
        /// Counts from the database, not from the loaded view models, so annotations that are not
        /// loaded are counted too; inactive ones and those of other types are left out.
        /// </summary>
        public async Task<int> GetCountForGroup(Guid annotationGroupId)
        {
            var userDb = await GetUserDb();
            var annotationRepo = await userDb.GetRepository<Annotation>();
            var annotations = await annotationRepo.List(a => a.AnnotationType == AnnotationType.Count
                                                          && a.GroupId == annotationGroupId && a.IsActive);
            return annotations.Count;
        }

        /// <summary>
        /// Applies a new default count-mark size to a group: the group data is saved, loaded marks
        /// are resized and redrawn, the stored paths of marks that are not loaded are rebuilt, and
        /// everything is saved and synced at the end.
        /// </summary>
        public async Task UpdateCountGroupWithNewSize(AnnotationGroup group,
                                                      Client.Entities.Annotations.Count countInfo,
                                                      Guid originAnnotation)
        {
            if (SelectedCountViewModel != null)
            {
                SelectedCountViewModel.CountInfo = countInfo;
            }

            var userDb = await GetUserDb();
            var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();
            var annotationRepo = await userDb.GetRepository<Annotation>();

            group.Data = countInfo.Serialize();
            group.IsDirty = true;
            await annotationGroupRepo.Update(group);

            // The loaded copy is a separate object from the one passed in, so its Data is copied
            // over and the item is assigned back at its own index.
            var loadedGroup = CountGroups.FirstOrDefault(p => p.Id == group.Id);
            if (loadedGroup != null)
            {
                loadedGroup.Data = group.Data;
                CountGroups[CountGroups.IndexOf(loadedGroup)] = loadedGroup;
            }

            // The origin annotation is left out of the resize, and only loaded annotations of the
            // current user are included.
            var annotations = MyAnnotations.Where(a => a.Id != originAnnotation && a.Group != null
                                                                                 && a.Group.Id == group.Id)
                                           .ToArray();

            foreach (var annotation in annotations)
            {
                annotation.Group = annotation.Group;
                // CountInfo is read back from the group's freshly serialised Data, so each
                // annotation gets its own copy, which is then resized and redrawn.
                annotation.CountInfo = annotation.Group.Data.Deserialize<Client.Entities.Annotations.Count>();
                annotation.UpdateBoundingBoxWithSize(countInfo.DefaultSize.Width, countInfo.DefaultSize.Height);
                _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId);
            }

            //External updates
            var annotationsInDb = await
                                      annotationRepo.List(annotation => annotation.GroupId == group.Id);

            // Stored rows of the group that have no loaded view model; their geometry exists only
            // as a serialised path, so it is edited directly.
            var annotationsOfOtherPages = annotationsInDb
                                         .Where(annotation => annotations.All(a2 => a2.Id != annotation.Id))
                                         .ToArray();

            foreach (var annotation in annotationsOfOtherPages)
            {
                var strokes = LannoDorMvxJsonConverter.Deserialize<Stroke[]>(annotation.Path);
                var firstStroke = strokes.First();
                var points = firstStroke.Points;
                if (points == null || !points.Any())
                {
                    return;
                }

                // The first point is kept as the top-left anchor, and the other eight are rebuilt
                // around it.
                var left = points[0].X;
                var top = points[0].Y;

                // Points 1 to 8 form a 3 by 3 grid with column i%3 and row i/3, each step half the
                // size; with left 10, top 20, width 40 and height 30, i=5 gives (50, 35) and i=4
                // gives the centre (30, 35). The stroke needs at least nine points, and the int
                // cast truncates.
                for (int i = 1; i < 9; i++)
                {
                    var x = (int)(left + (i % 3) / 2f * countInfo.DefaultSize.Width);
                    var y = (int)(top + (i / 3 % 3) / 2f * countInfo.DefaultSize.Height);
                    points[i].Set(x, y);
                }

                annotation.Path = strokes.Serialize();
                annotation.IsDirty = true;
            }

            // The origin annotation is unselected before saving.
            UnselectAnnotations(new[] {FindAnnotation(originAnnotation)});

            // Loaded annotations are turned into entities and marked dirty, then joined with the
            // rebuilt rows so that a single SaveAndSync writes them all.
            var annotationsToUpdate = annotations.Select(annotationViewModel =>
                                                 {
                                                     var annotation = annotationViewModel.ToAnnotation();
                                                     annotation.IsDirty = true;
                                                     return annotation;
                                                 })
                                                 .Concat(annotationsOfOtherPages)
                                                 .ToArray();
            await SaveAndSync(annotationsToUpdate);
        }

        /// <summary>
        /// Saves a group and, when countInfo is given, applies it to the loaded annotations of that
        /// group, both the user's own and shared ones.
        /// </summary>
        public async Task UpdateCountAnnotationGroup(AnnotationGroup group,
                                                     Client.Entities.Annotations.Count countInfo)
        {
            var userDb = await GetUserDb();
            var annotationGroupRepo = await userDb.GetRepository<AnnotationGroup>();

            group.IsDirty = true;

            // With a null countInfo the group is still marked dirty, saved and synced, but no
            // annotation is changed or redrawn.
            if (countInfo != null)
            {
                var annotations = MyAnnotations.Concat(SharedAnnotations)
                                               .Where(annotation => annotation.Group == group)
                                               .ToArray();

                foreach (var annotation in annotations)
                {
                    annotation.Group = group;
                    var oldCountInfo = annotation.CountInfo;
                    annotation.CountInfo = countInfo;
                    // Each annotation keeps the default size it had before, so a change of count
                    // info does not change the size of its marks.
                    annotation.CountInfo.DefaultSize = oldCountInfo.DefaultSize;
                    // The group's Data is re-serialised from the annotation's count info, so the
                    // stored group matches what was just drawn.
                    annotation.Group.Data = annotation.CountInfo.Serialize();
                    _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId, false);
                }
            }

            await annotationGroupRepo.Update(group);

            // Syncs the group update.
            await SyncUp();
        }
    }
}
