using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer.Undo;
using LannoDor.Settings;

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel
{
    /// <summary>
    /// Fields are public and assigned directly; nothing here checks that they are set.
    /// </summary>
    public class ShareParameters
    {
        public object OriginatingView;
        public string CurrentViewFilePath;
        public string FullSheetFilePath;
    }

    /// <summary>
    /// Snapshot of the toast fields, so a confirmation toast can come back after an informative one
    /// covers it.
    /// </summary>
    private class ToastState
    {
        public string ToastText;
        public string ToastImage;
        public bool IsInformativeMode;
        public Action PositiveAction;
        public Action NegativeAction;
    }

    /// <summary>
    /// A single static semaphore is shared by every viewer instance.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new SemaphoreSlim(1);

    private void ShowCreateSmartLinkToast()
    {
        // This toast is non-informative: its positive and negative actions confirm or cancel smart
        // link creation.
        IsInformativeMode = false;
        ToastText = Localize("toast_smartlink_create");
        ToastImage = "icon_move";
        _positiveAction = () => DisableCreateSmartLinkMode(true);
        _negativeAction = () => DisableCreateSmartLinkMode(false);
        ShowToast = true;
    }

    private async Task ShowSmartLinkCreatedToast()
    {
        if (ShowToast)
        {
            // Saves a toast that is already showing, so it can be restored later. This method
            // itself never restores it and only hides the toast after 2 seconds.
            SaveState();
        }

        var toast = ++_stepToasts;
        IsInformativeMode = true;
        ToastText = Localize("toast_smartlink_created");
        ToastImage = "icon_checkmark";
        ShowToast = true;
        await Task.Delay(TimeSpan.FromSeconds(2));
        // A newer toast, or a confirmation toast shown during the delay, stays.
        if (toast == _stepToasts && IsInformativeMode)
        {
            ShowToast = false;
        }
    }

    private async Task ShowSmartLinkDeletedToast()
    {
        if (ShowToast)
        {
            SaveState();
        }

        var toast = ++_stepToasts;
        IsInformativeMode = true;
        ToastText = Localize("toast_smartlink_deleted");
        ToastImage = "icon_checkmark";
        ShowToast = true;
        await Task.Delay(TimeSpan.FromSeconds(2));
        if (toast == _stepToasts && IsInformativeMode)
        {
            ShowToast = false;
        }
    }

    private async Task ShowHyperlinkDeletedToast()
    {
        if (ShowToast)
        {
            SaveState();
        }

        var toast = ++_stepToasts;
        IsInformativeMode = true;
        ToastText = Localize("toast_hyperlink_deleted");
        ToastImage = "icon_checkmark";
        ShowToast = true;
        await Task.Delay(TimeSpan.FromSeconds(2));
        if (toast == _stepToasts && IsInformativeMode)
        {
            ShowToast = false;
        }
    }

    /// <summary>
    /// Shows an informative toast for an undone or redone step. When it goes
    /// away, a non-informative toast it covered is shown again.
    /// </summary>
    private async Task ShowStepToast(string text)
    {
        if (!ShowToast)
        {
            // With no toast showing there is nothing to restore. Clearing the snapshot stops an
            // older one from coming back.
            _previousState = null;
        }
        else if (!IsInformativeMode)
        {
            // Only a non-informative toast is saved. If another informative toast is on screen,
            // the older snapshot is kept, so quick undo and redo steps still bring back the
            // original confirmation toast.
            SaveState();
        }

        // The counter identifies this toast. After the delay, only the newest one may hide or
        // restore, so an earlier timer cannot close a later toast.
        var toast = ++_stepToasts;
        IsInformativeMode = true;
        ToastText = text;
        ToastImage = "icon_checkmark";
        ShowToast = true;
        await Task.Delay(TimeSpan.FromSeconds(2));

        // Also stops if the toast was closed, or replaced by a non-informative one, during the
        // delay.
        if (toast != _stepToasts || !ShowToast || !IsInformativeMode)
        {
            return;
        }

        if (_previousState != null && !_previousState.IsInformativeMode)
        {
            RestoreState();
            _previousState = null;
            // RestoreState does not touch visibility, so the toast is shown again explicitly.
            ShowToast = true;
        }
        else
        {
            ShowToast = false;
        }
    }

    private async Task ShowToastWithDelay()
    {
        var toast = ++_stepToasts;
        var text = ToastText;
        ShowToast = true;
        await Task.Delay(TimeSpan.FromSeconds(2));
        // Like ShowStepToast, this stops if a newer toast was shown, or the toast was closed or
        // changed, during the delay.
        if (toast != _stepToasts || !ShowToast || ToastText != text)
        {
            return;
        }

        if (_previousState != null && !_previousState.IsInformativeMode)
        {
            RestoreState();
            _previousState = null;
            // RestoreState does not touch visibility, so the toast is shown again explicitly.
            ShowToast = true;
        }
        else
        {
            ShowToast = false;
        }
    }

    private void SaveState()
    {
        _previousState = new ToastState
        {
            ToastText = ToastText,
            ToastImage = ToastImage,
            IsInformativeMode = IsInformativeMode,
            PositiveAction = _positiveAction,
            NegativeAction = _negativeAction
        };
    }

    private void RestoreState()
    {
        // The caller must make sure _previousState is not null.
        ToastText = _previousState.ToastText;
        ToastImage = _previousState.ToastImage;
        IsInformativeMode = _previousState.IsInformativeMode;
        _positiveAction = _previousState.PositiveAction;
        _negativeAction = _previousState.NegativeAction;
    }

    /// <summary>
    /// Whether the Undo/Redo buttons are shown.
    /// </summary>
    public bool IsUndoRedoEnabled
    {
        get => _isUndoRedoEnabled;
        private set
        {
            // The dependent visibility properties are raised only when the value actually changes.
            if (SetProperty(ref _isUndoRedoEnabled, value))
            {
                RaisePropertyChanged(() => IsMeasureUndoRedoVisible);
                RaisePropertyChanged(() => IsCountUndoRedoVisible);
                RaisePropertyChanged(() => ShowNegativeBottomButton);
            }
        }
    }

    /// <summary>
    /// Whether the Undo/Redo buttons are shown in measurement mode.
    /// </summary>
    public bool IsMeasureUndoRedoVisible => IsUndoRedoEnabled && IsSaveAndExitMeasureVisible;

    /// <summary>
    /// Whether the Undo/Redo buttons are shown in the count annotation mode.
    /// </summary>
    public bool IsCountUndoRedoVisible => IsUndoRedoEnabled && IsCountMode;

    /// <summary>
    /// Whether the drawing screen still shows its global negative button.
    /// It is hidden while Undo/Redo is enabled.
    /// </summary>
    public override bool ShowNegativeBottomButton => base.ShowNegativeBottomButton && !IsUndoRedoEnabled;

    /// <summary>
    /// Whether a new annotation is being drawn (its toolbar is shown in write mode).
    /// </summary>
    private bool IsDrawingAnnotation => ShowBottomButtons && IsNegativeBottomButtonVisible;

    /// <summary>
    /// Whether the annotation service is in an edition mode other than the
    /// default one or multiple selection.
    /// </summary>
    private bool IsChangingLayerOrGroup => _annotationService.Mode != EditionMode.Edition && _annotationService.Mode != EditionMode.MultipleSelection;

    /// <summary>
    /// Whether another annotation view has been opened on top of the document viewer.
    /// </summary>
    private bool IsAnotherAnnotationViewOpen => _annotationService.CurrentSimpleLayersViewModel != null;

    /// <summary>
    /// Whether the interface does not allow to work with undo/redo right now
    /// (editing not enabled, editing a layer or group or annotation view opened).
    /// </summary>
    private bool IsUndoRedoBlocked => !IsUndoRedoEnabled || IsChangingLayerOrGroup || IsAnotherAnnotationViewOpen;

    /// <summary>
    /// While a draft is being drawn, Undo is always available because it leaves the draft, even
    /// with an empty history.
    /// </summary>
    public bool CanUndo => !IsUndoRedoBlocked && (IsDrawingAnnotation || _annotationHistory.HasUndoSteps);

    /// <summary>
    /// Whether the Redo action and its button are usable.
    /// </summary>
    public bool CanRedo => !IsUndoRedoBlocked && (IsDrawingAnnotation
        ? DrawnAnnotation?.CanRedoPoint ?? false
        : _annotationHistory.HasRedoSteps);

    /// <summary>
    /// The command is created lazily and is reused. RaiseUndoRedoChanged refreshes its can-execute
    /// state only once it exists.
    /// </summary>
    public IMvxAsyncCommand UndoCommand => _undoCommand ??= new MvxAsyncCommand(Undo, () => CanUndo, true);

    public IMvxAsyncCommand RedoCommand => _redoCommand ??= new MvxAsyncCommand(Redo, () => CanRedo, true);

    /// <summary>
    /// Creates the Undo/Redo history and its recorders when undo/redo is enabled.
    /// </summary>
    private async Task InitAnnotationHistory()
    {
        // A failed feature flag lookup counts as disabled. In that case no recorders are created
        // and the history stays empty.
        IsUndoRedoEnabled = await _featureService.IsFeatureEnabled(FeatureFlags.UndoRedo).SafeOrDefault(false);
        if (!IsUndoRedoEnabled)
        {
            return;
        }

        // Recorders write edits into the history. They are disposed together with Subscriptions,
        // which ends the recording.
        _annotationHistory.Changed += (_, _) => RaiseUndoRedoChanged();

        new TouchEditRecorder(
            _annotationService,
            _workflowService,
            _annotationHistory,
            () => IsDrawingAnnotation
        ).DisposeWith(Subscriptions);
        new LayerMoveRecorder(_annotationService, _workflowService, _annotationHistory).DisposeWith(Subscriptions);
        new CreationRecorder(_annotationService, _annotationHistory).DisposeWith(Subscriptions);
        new DeletionRecorder(_annotationService, _annotationHistory).DisposeWith(Subscriptions);
        new HyperlinkEditRecorder(_annotationService, _messenger, _annotationHistory).DisposeWith(Subscriptions);
        new PropertyChangeRecorder(_annotationService, _annotationHistory).DisposeWith(Subscriptions);

        // Changing the edition mode can block or unblock undo and redo, so both states are raised
        // again.
        Observe(_annotationService.GetAndObserveEditionMode(), _ => RaiseUndoRedoChanged());
    }

    /// <summary>
    /// Undoes the last step recorded in this document, or exits a draft
    /// annotation being drawn without saving it.
    /// </summary>
    private async Task Undo()
    {
        // CanUndo is checked again because the state may have changed since the button was
        // enabled.
        if (!CanUndo)
        {
            return;
        }

        if (IsDrawingAnnotation)
        {
            // Leaving the draft through the negative button discards it instead of changing the
            // history.
            NegativeBottomButtonCommand.Execute(null);
            return;
        }

        // A failed undo gives null, which skips both the toast and the recount.
        var step = await _annotationHistory.Undo().SafeOrDefault();
        ShowToastForStep(step, "toast_undo_on_page", "toast_undo_on_hidden_annotation");
        RecountAfterStep(step).FireAndForget(logException: true);
    }

    /// <summary>
    /// Redoes the last step undone in this document, or the last point
    /// removed from a draft annotation being drawn.
    /// </summary>
    private async Task Redo()
    {
        if (!CanRedo)
        {
            return;
        }

        if (IsDrawingAnnotation)
        {
            // CanRedo already checked that DrawnAnnotation can redo a point. No history step is
            // involved, so the state is raised here by hand.
            DrawnAnnotation!.RedoPoint();
            RaiseUndoRedoChanged();
            return;
        }

        var step = await _annotationHistory.Redo().SafeOrDefault();
        ShowToastForStep(step, "toast_redo_on_page", "toast_redo_on_hidden_annotation");
        RecountAfterStep(step).FireAndForget(logException: true);
    }

    /// <summary>
    /// Shows a toast for the step that was just undone or redone: a notice
    /// when it affected another page, or when the current mode hides the
    /// annotations it touched.
    /// </summary>
    private void ShowToastForStep(AnnotationHistory.Step? step, string otherPageKey, string hiddenKey)
    {
        if (step is null)
        {
            return;
        }

        // A step on another page is reported by page number. For example, undoing on page 3 while
        // page 5 is shown formats otherPageKey with 3.
        if (step.Page != CurrentPage)
        {
            ShowStepToast(LocalizeFormat(otherPageKey, step.Page)).FireAndForget(logException: true);
        }
        else if (IsHiddenByMode(step.Action))
        {
            ShowStepToast(Localize(hiddenKey)).FireAndForget(logException: true);
        }
    }

    /// <summary>
    /// Whether the current mode shows none of the annotation types the step
    /// touches.
    /// </summary>
    private bool IsHiddenByMode(IUndoableAction action)
    {
        var types = action.AnnotationTypes;
        // A step with no annotation types is never counted as hidden. Otherwise it is hidden only
        // when every type is invisible in the current count and measure mode.
        return types.Any()
               && !types.Any(type => type.IsShownInMode(IsCountMode, MeasureState));
    }

    /// <summary>
    /// Brings the measures back in line after a step was undone or redone:
    /// waits for the local annotation writes, then notifies that the counts
    /// changed.
    /// </summary>
    private async Task RecountAfterStep(AnnotationHistory.Step? step)
    {
        if (step is null)
        {
            return;
        }

        // Counts are reported only after the undo or redo writes are stored locally, so listeners
        // read the updated data.
        await _annotationService.WaitForLocalWrites();
        _annotationService.NotifyCountsChanged();
    }

    protected override void OnShowBottomButtonsChanged() => RaiseUndoRedoChanged();

    protected override void OnDrawnPointsChanged() => RaiseUndoRedoChanged();

    private void OnCountOrMeasureModeChanged() => RaiseUndoRedoChanged();

    private void RaiseUndoRedoChanged()
    {
        RaisePropertyChanged(nameof(CanUndo));
        RaisePropertyChanged(nameof(CanRedo));
        _undoCommand?.RaiseCanExecuteChanged();
        _redoCommand?.RaiseCanExecuteChanged();
    }
}
