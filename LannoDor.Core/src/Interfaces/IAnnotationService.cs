/*
 * Defines the contract that viewer code uses to read and change the annotations, layers, measure
 * groups and count groups of a document, which is handed in through BindDocument with a page, a
 * view model and a cancellation token. Callers read current state through properties, change it
 * through void methods or through Task methods that must be awaited before their work is known to
 * be done, and watch changes through IObservable streams. Many actions come as overload pairs, one
 * for a single AnnotationViewModel and one for an IEnumerable or array. Two edit flows, measure
 * groups and layer moves, pair a save method with a discard method, and pencil strokes have their
 * own observe, remove and restore cycle.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.SmartPath;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Editor;
using static LannoDor.Core.ViewModels.Editor.Ratios;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using Unit = System.Reactive.Unit;

namespace LannoDor.Core.Interfaces;

public interface IAnnotationService
{
        /// <summary>
        /// These five layer lists are get-only, so callers work on the instance the service hands
        /// out and can never assign a different list.
        /// </summary>
        ObservableList<LayerViewModel> AllLayers { get; }
        ObservableList<LayerViewModel> MyLayers { get; }
        ObservableList<LayerViewModel> MyManageableLayersAndShared { get; }
        ObservableList<LayerViewModel> SharedLayers { get; }
        ObservableList<LayerViewModel> PublicDefaultLayers { get; }
        
        /// <summary>
        /// This is a plain mutable List rather than a read-only view, so if the implementation
        /// returns its own field, any caller edit changes the service's filters directly.
        /// </summary>
        List<DocumentAnnotationFilterItemViewModel> AnnotationFilters { get; }
        bool AnnotationFilterHideAll { get; }
        bool AnnotationFilterHideAllExceptMine { get; }
        
        /// <summary>
        /// Both are settable, but AddAnnotation takes its own type and state arguments, so these
        /// properties are not the only way to choose what gets created.
        /// </summary>
        AnnotationToolState AnnotationSelectedState { get; set; }
        AnnotationType AnnotationSelectedType { get; set; }
        /// <summary>
        /// Observes completed pencil strokes as whole JOINED polylines (the
        /// individual drag segments merged into one annotation/path), one item per
        /// stroke in draw order. Pushed once when a pencil drag ends on the canvas.
        /// Unrelated to <see cref="ObserveAnnotationAdded"/>, which fires per segment
        /// during a drag — this one feeds the Shape Replacement drift-straightening
        /// prompt.
        /// </summary>
        IObservable<AnnotationViewModel[]> ObservePencilStrokeDrawn();
        /// <summary>
        /// Undoes a stroke pushed via <see cref="ObservePencilStrokeDrawn"/> that the
        /// viewer deemed recognized. Returns false if the stroke was already cleared
        /// (newer handwriting took over) or any segment can no longer be removed — the
        /// subscriber then leaves it alone. A raw-committed stroke is intentionally
        /// not removable: its token is cleared the moment the viewer renders it, this
        /// is about the recognized path only.
        /// </summary>
        bool TryRemovePencilStroke(AnnotationViewModel[] stroke);
        /// <summary>
        /// Re-places a stroke removed by <see cref="TryRemovePencilStroke"/>, exactly as
        /// drawn and in draw order (it goes to the very top of the annotations list,
        /// where a just-drawn freehand segment sits). Returns false if any segment can
        /// no longer be restored.
        /// </summary>
        bool TryRestorePencilStroke(AnnotationViewModel[] stroke);
        /// <summary>
        /// FocusedAnnotation can be assigned directly, and UnselectFocusedAnnotation is also
        /// declared; nothing here says the two paths are equivalent.
        /// </summary>
        AnnotationViewModel FocusedAnnotation { get; set; }
        /// <summary>
        /// This is get-only; BindDocument is the only member that takes a page and a
        /// DocumentViewerViewModel along with a Document.
        /// </summary>
        bool IsDocumentLoaded { get; }
        SimpleLayersViewModel CurrentSimpleLayersViewModel { get; set; }
        
        /// <summary>
        /// These are settable alongside ShowTextAccessory and DismissTextAccessory, so assigning
        /// them directly skips any extra work those methods may do.
        /// </summary>
        AnnotationViewModel CurrentAnnotationInAccessory { get; set; }
        ITextAccessoryViewModel TextAccessory { get; set; }
        
        bool InScrollMode { get; set; }

        ObservableList<MeasureGroupViewModel> MeasureGroups { get; }
        /// <summary>
        /// The id is nullable, and SetSelectedMeasureGroup and FindMeasureGroup both accept Guid?,
        /// so null is a value callers can set, read back and look up.
        /// </summary>
        Guid? SelectedMeasureGroupId { get; }
        /// <summary>
        /// These are typed as IEnumerable, so each enumeration may run again over live state; copy
        /// with ToList or ToArray before removing annotations in a loop over them.
        /// </summary>
        IEnumerable<AnnotationViewModel> TouchableMeasures { get; }
        IEnumerable<AnnotationViewModel> MyMeasures { get; }
        IEnumerable<AnnotationViewModel> SelectedMeasureAnnotations { get; }
        
        /// <summary>
        /// This is settable here and also streamed by GetAndObserveMeasureGroupMode, which emits
        /// the same MeasureGroupMode type.
        /// </summary>
        MeasureGroupMode CurrentMeasureGroupMode { get; set; }

        bool CanEditOtherAnnotations { get; }
        bool CanEditOtherLayers { get; }
        bool CanEditOtherGroups { get; }
        bool CanEditSmartLinks { get; }
        bool CanMakePublicOrPrivate { get; }

        bool IsMeasureMode { get; }

        int SelectableAnnotationsCount { get; }
        bool ProjectDisablePublicDefaultLayer { get; }


        /// <summary>
        /// SelectedAnnotations is the one array among these annotation sets, which matches
        /// GetAndObserveSelectedAnnotations emitting AnnotationViewModel arrays.
        /// </summary>
        IEnumerable<AnnotationViewModel> MyAnnotations { get; }
        IEnumerable<AnnotationViewModel> AllAnnotations { get; }
        IEnumerable<AnnotationViewModel> TouchableAnnotations { get; }
        IEnumerable<AnnotationViewModel> SharedAnnotations { get; }
        AnnotationViewModel[] SelectedAnnotations { get; }
        int DeletableAnnotationsCount { get; }
        bool HasDeletableAnnotations { get; }
        /// <summary>
        /// SelectedColor has no setter, so SetSelectedColor is its declared writer, while
        /// SelectedLineStyle has both a setter and SetSelectedLineStyle.
        /// </summary>
        Color SelectedColor { get; }
        LineStyle SelectedLineStyle { get; set; }
        void ApplySelectedLineStyle(AnnotationViewModel annotation);
        LayerViewModel SelectedLayer { get; }
        /// <summary>
        /// MeasuredCalibration is a double but CurrentCalibrationRatio is a decimal. Mixing them
        /// needs an explicit cast in either direction, and casting a NaN or infinite double to
        /// decimal throws OverflowException.
        /// </summary>
        double MeasuredCalibration { get; }
        EditionMode Mode { get; set; }
        decimal CurrentCalibrationRatio { get; }
        UnitType CurrentCalibrationUnitType { get; }
        DisplayUnitType CurrentDisplayUnitType { get; }
        UnitType PreviousUnitType { get; }

        /// <summary>
        /// IsCalibrating is settable, while CalibrationMeasure is get-only and exposes no writer at
        /// all.
        /// </summary>
        bool IsCalibrating { get; set; }
        AnnotationViewModel CalibrationMeasure { get; }
        
        /// <summary>
        /// Multiselect is get-only and changes through EnableMultiSelect and DisableMultiSelect;
        /// GetAndObserveMultiSelectModeEnabled streams it as bool.
        /// </summary>
        bool Multiselect { get; }
        bool DisableMove { get; }
        bool ShowAnnotationMoveHandle { get; }
        /// <summary>
        /// CopiedAnnotations is a mutable List that sits beside ClearClipboard and the
        /// SetCopiedAnnotation and SetCutAnnotation overloads, so direct edits to it bypass those
        /// methods.
        /// </summary>
        List<AnnotationViewModel> CopiedAnnotations { get; }

        ObservableList<AnnotationGroup> CountGroups { get; }
        /// <summary>
        /// TogglePauseCount takes a nullable bool that defaults to null, so a bare call passes no
        /// forced value.
        /// </summary>
        bool IsCountPaused { get; }
        bool IsCountMode { get; }
        CountItemViewModel SelectedCountViewModel { get; }

        IObservable<int> GetAndObserveNbHiddenLayers();
        void UpdateNbHiddenLayers();
        /// <summary>
        /// Unlike GetConnectedLayers, which returns an IEnumerable, this returns a List, so callers
        /// can index into the result or change it.
        /// </summary>
        Task<List<Layer>> GetAllFolderLayerConnectedLayers(Guid folderLayerId);
        IObservable<int> GetAndObserveNbAnnotationFilters();
        /// <summary>
        /// RestoreFilters is keyed by project while the other filter members take no id; await it
        /// before reading any filter state that depends on it.
        /// </summary>
        Task RestoreFilters(Guid projectId);
        void UnselectAnnotationFilterIfNeeded(bool isOwner);
        void SetDocumentFilters(bool refreshAllLayers = true);
        /// <summary>
        /// refreshAllLayers is required here but defaults to true in SetDocumentFilters, and
        /// isTemporary defaults to false.
        /// </summary>
        void SetAnnotationDocumentFilters(bool refreshAllLayers, bool isTemporary = false);
        /// <summary>
        /// ReceiveTouch carries an optional touch id, while HandleTouch and HandleZoom carry none;
        /// all three return a TouchLayerResult.
        /// </summary>
        TouchLayerResult ReceiveTouch(Point point, TouchState touchState, string touchId = "");
        void RemoveEmptyLockedAnnotations();
        /// <summary>
        /// initializeHandler defaults to null, so implementations must treat a null handler as
        /// absent. firstAnnotationForLock defaults to true.
        /// </summary>
        AnnotationViewModel AddAnnotation(AnnotationType type, AnnotationToolState state, bool firstAnnotationForLock = true, Action<AnnotationViewModel> initializeHandler = null);
        
        void UnselectFocusedAnnotation();
        
        /// <summary>
        /// The Guid? return means callers must handle null before using the id.
        /// </summary>
        Guid? FindAnnotationId(IssueModel model);
        AnnotationViewModel FindAnnotation(Guid annotationId);
        
        void RemoveSelectedNonTemporaryAnnotations();

        /// <summary>
        /// These void removals take view models and sit beside DeleteAnnotations,
        /// RemoveSelectedNonTemporaryAnnotations and the awaitable Remove overloads that take
        /// Annotation entities.
        /// </summary>
        void RemoveAnnotation(AnnotationViewModel annotation, bool forceDelete = false);
        void RemoveAnnotation(IEnumerable<AnnotationViewModel> annotations, bool forceDelete = false);

        /// <summary>
        /// This removes by id alone, so the caller needs no AnnotationViewModel instance.
        /// </summary>
        void RemoveAnnotationFromLayer(Guid annotationId);

        void SetAccessoryPosition(Point p, AccessoryOrientation orientation);
        /// <summary>
        /// The targetView and originalView parameters across these members are typed as object, so
        /// any view type compiles and nothing is checked at compile time.
        /// </summary>
        void ShowTextAccessory(AnnotationViewModel annotation, object targetView = null);
        /// <summary>
        /// unselectAnnotation defaults to true in each of these Show methods, and only
        /// ShowViewHyperlink lacks the annotationJustCreated flag.
        /// </summary>
        void ShowSelectPhoto(AnnotationViewModel annotation, bool unselectAnnotation = true, bool annotationJustCreated = false);
        void ShowIssue(AnnotationViewModel annotation, bool unselectAnnotation = true, bool annotationJustCreated = false);
        void ShowWorkflowPinLink(AnnotationViewModel annotation, bool unselectAnnotation = true, bool annotationJustCreated = false);
        void ShowViewHyperlink(AnnotationViewModel annotation, bool unselectAnnotation = true);
        void DismissTextAccessory();

        /// <summary>
        /// HandleTouch has no touch id, so unlike ReceiveTouch it cannot tell concurrent touches
        /// apart by id.
        /// </summary>
        TouchLayerResult HandleTouch(Point point, TouchState state);
        TouchLayerResult HandleZoom(Point point, double scale);

        /// <summary>
        /// Both edit streams emit arrays, so a single touch edit can report several annotations
        /// together.
        /// </summary>
        IObservable<AnnotationViewModel[]> ObserveTouchEditStarted();
        IObservable<AnnotationViewModel[]> ObserveTouchEditSaved();

        /// <summary>
        /// The single-result finders sit beside FindAnnotationsAtWorldCoord, which returns every
        /// match as an IEnumerable. FindPointAtWorldCoord takes a float scale, while HandleZoom
        /// takes a double.
        /// </summary>
        AnnotationViewModel FindAnnotationAtWorldCoord(Point point);
        AnnotationViewModel FindSharedAnnotationAtWorldCoord(Point point);
        Task SaveAllMeasures();
        /// <summary>
        /// Every parameter is optional, so UpdateMeasureGroups() with no arguments is a valid call.
        /// </summary>
        void UpdateMeasureGroups(Guid? annotationId = null, Guid? groupId = null, bool forceUnitRefresh = false, bool forceLetterRefresh = false);
        IEnumerable<AnnotationViewModel> FindAnnotationsAtWorldCoord(Point point);
        TouchedPoint FindPointAtWorldCoord(Point point, float scale);

        void ShowMeasureOverrideAccessory(AnnotationViewModel measure, object targetView = null);
        
        IObservable<MeasureGroupMode> GetAndObserveMeasureGroupMode();
        IObservable<AnnotationViewModel> ObserveMeasureAnnotationGroupChanged();
        IObservable<AnnotationViewModel> ObserveMeasureAnnotationAdded();
        /// <summary>
        /// Deletions emit only the Guid because the deleted view model is not part of the payload,
        /// unlike the added and group-changed streams.
        /// </summary>
        IObservable<Guid> ObserveMeasureAnnotationDeleted();
        
        MeasureGroupViewModel FindMeasureGroup(Guid? id);
        void ChangeSelectedMeasureGroupToLayer(Guid annotationGroupId, Guid layerId);
        /// <summary>
        /// RemoveCountOrMeasureGroup returns Annotation[], and RestoreCountOrMeasureGroup takes an
        /// AnnotationGroup plus Annotation[]. The types line up, so the returned array can be
        /// handed straight back.
        /// </summary>
        Task DeleteMeasureGroup(Guid groupId);
        void SetMeasureGroupColor(Guid id, Color color);
        /// <summary>
        /// privateDefault defaults to true, so a bare call asks with true.
        /// </summary>
        AnnotationGroup GetDefaultMeasureGroup(bool privateDefault = true);
        void SetSelectedMeasureGroup(Guid? id, bool forceSetColor = false);
        void ChangeSelectedAnnotationsToMeasureGroup(Guid groupId);
        
        /// <summary>
        /// CreateAnnotationGroup is synchronous and returns a MeasureGroupViewModel, which is
        /// exactly what AddOrUpdateMeasureGroup takes. Its annotations argument defaults to null.
        /// </summary>
        MeasureGroupViewModel CreateAnnotationGroup(Guid projectId, Guid documentId, string name);
        Task AddOrUpdateMeasureGroup(MeasureGroupViewModel group, Annotation[] annotations = null);

        /// <summary>
        /// Save returns a Task and Discard is void; the layer-change pair follows the same shape.
        /// </summary>
        Task SaveMeasureGroupChanges();
        void DiscardMeasureGroupChanges();
        void UpdateMeasureUnitDisplayMode();
        /// <summary>
        /// The document passed in is the one excluded.
        /// </summary>
        void ClearMeasuresFromClipboard(Guid exceptDocumentId);
        /// <summary>
        /// The single and list overloads share one name, so a List&lt;IssueModel&gt; resolves to
        /// the plural method.
        /// </summary>
        void UpdateAnnotationIfNeeded(IssueModel issue);
        void UpdateAnnotationsIfNeeded(List<IssueModel> issues);

        void ResetContext();
        
        IObservable<double> GetAndObserveMeasuredCalibration();
        IObservable<AnnotationViewModel[]> GetAndObserveSelectedAnnotations();
        IObservable<int> GetAndObserveSelectedAnnotationsCount();
        IObservable<Guid?> GetAndObserveSelectedMeasureGroup();
        IObservable<Color> GetAndObserveSelectedColor();
        IObservable<LineStyle> GetAndObserveSelectedLineStyle();
        IObservable<EditionMode> GetAndObserveEditionMode();
        IObservable<LayerViewModel[]> GetAndObserveLayers();
        IObservable<AnnotationViewModel[]> GetAndObserveAnnotations();
        IObservable<AnnotationViewModel[]> GetAndObserveDeletedAnnotations();
        
        IObservable<bool> GetAndObserveMultiSelectModeEnabled();

        void SetSelectedColor(Color color);
        void SetSelectedLineStyle(LineStyle lineStyle);
        void UpdateSelectedAnnotationsColor(Color color, bool keepSelection);
        void SetSelectedStyleFrom(AnnotationViewModel annotation, bool includeColor, bool includeLineStyle);
        void SetMeasuredCalibration(double measuredCalibration);
        /// <summary>
        /// This is the only calibration setter that returns a bool, and save defaults to false in
        /// both it and SetSelectedRatio.
        /// </summary>
        bool SetAnnotationCalibrationRatioAndUnit(decimal ratio, UnitType unitType, bool save = false);
        void SetSelectedRatio(RatioModel ratio, bool fromCalibrationView = false, bool save = false);
        void ChangeSelectedAnnotationsToLayer(Guid layerId);
        Task<IEnumerable<Layer>> GetConnectedLayers(Guid connectedLayerId, Guid? folderLayerId = null);
        Task<IEnumerable<Layer>> GetVisibleLayers(bool allPages = false);
        
        IEnumerable<AnnotationViewModel> GetVisibleIssues();
        Task<AnnotationViewModel> FindIssueAnnotation(Document document, Guid issueId);
        Task<AnnotationViewModel> FindIssueAnnotation(Guid issueId);
        /// <summary>
        /// Every parameter is required, and the CancellationToken lets the caller cancel a bind
        /// that is still running.
        /// </summary>
        Task BindDocument(Document document, int page, DocumentViewerViewModel viewModel, System.Threading.CancellationToken token, bool isFirstLaunch, bool preventSync);
        void EnableAnnotationChangeLayerMode(object originalView = null, bool publicLayersOnly = false);
        void EnableAnnotationChangeMeasureGroupMode();
        Task SaveAnnotationLayerChanges();
        /// <summary>
        /// This stream emits AnnotationLayerMove arrays and sits beside SaveAnnotationLayerChanges
        /// and DiscardAnnotationLayerChanges.
        /// </summary>
        IObservable<AnnotationLayerMove[]> ObserveLayerMovesSaved();
        /// <summary>
        /// Placing takes a view model and a layer id, while restoring takes only an Annotation
        /// entity. Both report their outcome as a bool rather than by throwing.
        /// </summary>
        bool TryPlaceAnnotationInLayer(AnnotationViewModel annotation, Guid layerId);
        bool TryRestoreAnnotationInLayer(Annotation annotation);
        bool IsGroupMissing(Annotation annotation);
        /// <summary>
        /// The result is a HashSet, so duplicate input ids collapse. For example, input a, a, b
        /// yields at most the set {a, b}.
        /// </summary>
        Task<HashSet<Guid>> GetActiveLayerIds(IEnumerable<Guid> layerIds);

        void RefreshMeasures(IEnumerable<AnnotationViewModel> annotations);

        // Current annotation added subscription (for handling annotations added by a different annotation service from another document)
        IObservable<AnnotationViewModel> ObserveAnnotationAdded();
        /// <summary>
        /// Saves emit Annotation entities, while pastes emit view models.
        /// </summary>
        IObservable<Annotation[]> ObserveAnnotationsSaved();
        IObservable<AnnotationViewModel[]> ObserveAnnotationsPasted();
        IObservable<Services.Entities.AnnotationEdit> ObserveHyperlinkEdited();
        /// <summary>
        /// NotifyHyperlinkEdited takes before and after entities, while ObserveHyperlinkEdited
        /// emits AnnotationEdit. The properties pair below takes and emits the same
        /// AnnotationPropertyChange type.
        /// </summary>
        void NotifyHyperlinkEdited(Annotation before, Annotation after);
        IObservable<Services.Entities.AnnotationPropertyChange> ObserveAnnotationPropertiesChanged();
        void NotifyAnnotationPropertiesChanged(Services.Entities.AnnotationPropertyChange change);

        // Ability to observe annotations which have been deleted, for example with sync down;
        IObservable<Annotation[]> ObserveAnnotationsDeletedByUser();

        // Ability to delete ALL annotations (used by WorkflowPdfGeneratorService purely to avoid having them exported in the PDF)
        void DeleteAnnotations(IEnumerable<AnnotationViewModel> annotations);

        IObservable<AnnotationGroupDeletion> ObserveAnnotationGroupDeletedByUser();

        /// <summary>
        /// RemoveCountGroup further down returns a plain Task, while this one hands back the
        /// removed annotations.
        /// </summary>
        Task<Annotation[]> RemoveCountOrMeasureGroup(Guid groupId);
        Task<bool> RestoreCountOrMeasureGroup(AnnotationGroup group, Annotation[] annotations);

        void DiscardAnnotationLayerChanges();
        void DeleteInvalidCalibrationMeasures();
        void UnselectAnnotation(AnnotationViewModel annotation);
        void UnselectAnnotations(IEnumerable<AnnotationViewModel> annotations);
        /// <summary>
        /// For a single view model, C# overload resolution prefers this exact-type overload over
        /// the IEnumerable one.
        /// </summary>
        void UnselectAnnotations(AnnotationViewModel annotation);
        void UnselectAnnotationTools();
        /// <summary>
        /// Here the Annotation-entity methods are awaitable, unlike the void view-model removals.
        /// skipValidation and skipSyncUp default to false, and only the array overloads offer
        /// skipSyncUp.
        /// </summary>
        Task AddOrUpdate(Annotation annotation, bool skipValidation = false);
        Task AddOrUpdate(Annotation[] annotations, bool skipValidation = false, bool skipSyncUp = false);
        Task Remove(Annotation annotation);
        Task Remove(Annotation[] annotations, bool skipSyncUp = false);
        /// <summary>
        /// This is synchronous and returns an array, so callers use the returned value rather than
        /// the one they passed in.
        /// </summary>
        Annotation[] RemoveInvalidAnnotations(Annotation[] annotations);
        /// <summary>
        /// Each state change below has a single-item and an IEnumerable overload, with
        /// unselectAfter defaulting to true; the two MakePublic overloads also take an optional
        /// originalView.
        /// </summary>
        void Reopen(AnnotationViewModel annotation, bool unselectAfter = true);
        void Reopen(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true);
        void Close(AnnotationViewModel annotation, bool unselectAfter = true);
        void Close(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true);
        void MakePrivate(AnnotationViewModel annotation, bool unselectAfter = true);
        void MakePrivate(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true);
        void MakePublic(AnnotationViewModel annotation, bool unselectAfter = true, object originalView = null);
        void MakePublic(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true, object originalView = null);
        void MakePrivateGroup(AnnotationViewModel annotation, bool unselectAfter = true);
        void MakePrivateGroup(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true);
        void MakePublicGroup(AnnotationViewModel annotation, bool unselectAfter = true);
        void MakePublicGroup(IEnumerable<AnnotationViewModel> annotations, bool unselectAfter = true);
        Task SwitchNewAnnotationDefaultLayer();
        Task SaveAndSync(Annotation annotation, bool skipSyncUp = false);
        /// <summary>
        /// forceUpdateOnly exists only on the array overload.
        /// </summary>
        Task SaveAndSync(Annotation[] annotations, bool skipSyncUp = false, bool forceUpdateOnly = false);
        /// <summary>
        /// This takes no arguments, so it waits on whatever the implementation counts as pending
        /// rather than on a chosen annotation.
        /// </summary>
        Task WaitForLocalWrites();
        Task<Annotation> GetAnnotation(Guid annotationId);
        Task<Annotation[]> GetAnnotations(IEnumerable<Guid> annotationIds);
        LayerViewModel GetPrivateDefault();
        LayerViewModel GetPublicDefault();
        /// <summary>
        /// Creating and connecting layers return Tasks, while renaming, permission and user changes
        /// are void and cannot be awaited.
        /// </summary>
        Task CreateLayer(string name, bool connectWithFolder = false);
        Task ConnectLayerWithFolder(LayerViewModel layerViewModel);
        void ChangePermission(Guid layerId, LayerPermission permission);
        void RenameLayer(Guid layerId, string newName);
        /// <summary>
        /// The single-user and array overloads share one name, and the same is true for
        /// RemoveUserFromLayer.
        /// </summary>
        void AddUserToLayer(Guid layerId, Guid userId, SharedLayerPermission permission);
        void AddUserToLayer(Guid layerId, Guid[] userIds, SharedLayerPermission permission);
        void RemoveUserFromLayer(Guid layerId, Guid userId);
        void RemoveUserFromLayer(Guid layerId, Guid[] userIds);
        void DeleteLayer(Guid layerId);
        void ClearClipboard();
        void SetCutAnnotation(AnnotationViewModel annotationToCopy);
        void SetCutAnnotation(IEnumerable<AnnotationViewModel> annotationsToCut);
        void SetCopiedAnnotation(AnnotationViewModel annotationToCopy);
        void SetCopiedAnnotation(IEnumerable<AnnotationViewModel> annotationsToCopy);
        /// <summary>
        /// Both flags are optional: withDelta defaults to false and unSelectAfter to true. Only the
        /// keyboard paste takes a document id.
        /// </summary>
        Task PasteAnnotation(Point destinationPoint, bool withDelta = false, bool unSelectAfter = true);
        Task PasteAnnotationOnAllPages();
        Task PasteAnnotationOnAllFolderDocuments();
        Task PasteAnnotationFromKeyboard(Guid documentId);
        void PlaceAnnotation(AnnotationViewModel annotation, Rectangle rect);

        void SelectAnnotation(AnnotationViewModel annotation);
        void SelectAllAnnotations();
        void UnselectAllAnnotations();

        void EnableMultiSelect();
        /// <summary>
        /// targetMode defaults to EditionMode.Edition when omitted.
        /// </summary>
        void DisableMultiSelect(EditionMode targetMode = EditionMode.Edition);

        void UpdatePhotoAnnotation(Guid id, Photo[] photos);

        /// <summary>
        /// updatePath defaults to false in all three redraw methods.
        /// </summary>
        void RedrawAnnotation(AnnotationViewModel annotation, bool updatePath = false);
        void RedrawAnnotations(IEnumerable<AnnotationViewModel> annotations, bool updatePath = false);
        void RedrawSelectedAnnotations(bool updatePath = false);
        void RefreshSelectedAnnotations();

        RatioModel GetRatioModelIfMeasureAnnotationIsSelected();

        void FillAnnotation(AnnotationViewModel annotation, bool isFilled, bool unselectAfter = true);
        void FillAnnotations(IEnumerable<AnnotationViewModel> annotations, bool isFilled, bool unselectAfter = true);
        
        /// <summary>
        /// forcedValue is nullable and defaults to null.
        /// </summary>
        void TogglePauseCount(bool? forcedValue = null);
        void NotifyCountUpdated(Guid countId, int delta);
        IObservable<AnnotationGroup> CountInfoUpdated();
        void ChangeSelectedCountGroupToLayer(Guid annotationGroupId, Guid layerId);
        IObservable<GroupChangedArgs> ObserveCountUpdated();
        void NotifyCountsChanged();
        /// <summary>
        /// The stream emits System.Reactive Unit, which carries no data, so subscribers learn only
        /// that NotifyCountsChanged fired.
        /// </summary>
        IObservable<Unit> ObserveCountsChanged();
        void SetSelectedCountViewModel(CountItemViewModel countViewModel);
        void ExitSelectedGroup();
        Task<int> GetCountForGroup(Guid annotationGroupId);
        Task UpdateCountGroupWithNewSize(AnnotationGroup group, Count countInfo, Guid originAnnotation);
        Task UpdateCountAnnotationGroup(AnnotationGroup group, Count countInfo);
        Task AddOrUpdateCountGroupAndItsAnnotations(AnnotationGroup group, Annotation[] annotations = null);
        Task RemoveCountGroup(Guid id);

        /// <summary>
        /// SyncDown() with no arguments binds to the IEnumerable overload and passes null for
        /// documentIds.
        /// </summary>
        Task SyncDown(Guid documentId);
        Task SyncDown(IEnumerable<Guid> documentIds = null);
        Task SyncUp();

        Task RenameSmartPathLayer(Guid projectId, Guid takeoffSnapshotId, string newName);
        Task ChangeSmartPathPermission(Guid projectId, Guid takeoffSnapshotId, PermissionType permission);
        Task DeleteSmartPathLayer(Guid projectId, Guid takeoffSnapshotId);
        bool CanEditSmartPathSnapshots { get; }

        /// <summary>
        /// There is a single-id overload and an array overload, both taking the same visibility
        /// bool.
        /// </summary>
        Task UpdateSmartPathLayersVisibility(Guid[] takeoffSnapshotIds, bool isVisible);
        Task UpdateSmartPathLayersVisibility(Guid takeoffSnapshotId, bool isVisible);
        
        /// <summary>
        /// documentId is nullable here, so callers may pass null.
        /// </summary>
        Task AddOrUpdateUsersToSmartPathLayerPermission(Guid projectId, Guid takeoffSnapshotId, Guid? documentId, Guid userId, SharedLayerPermission permission);
        Task AddOrUpdateUsersToSmartPathLayerPermission(Guid projectId, Guid takeoffSnapshotId, Guid? documentId, Guid[] userIds, SharedLayerPermission permission);
        Task UpdateWorkflowPinAnnotation(AnnotationViewModel annotation, Guid workflowId);
}
