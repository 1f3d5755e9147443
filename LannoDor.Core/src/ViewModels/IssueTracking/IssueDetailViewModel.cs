/*
 * Drives the detail screen where an issue is created or viewed, along with the drawing annotation
 * it may be pinned to. Prepare reads navigation parameters, and Initialize selects the issue in
 * IssueTrackingService and works out which fields the user may edit. It then subscribes to
 * property changes on the service and on its current issue, and builds the custom field rows.
 * Issue changes recompute the edit mode, the Save availability and the custom field selections.
 * Saving, cancelling or leaving the screen also finalises, deletes or redraws the linked
 * annotation through the annotation service and manager. Workflow commands prompt for a comment or
 * open a modal, then call the matching service method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Color = System.Drawing.Color;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.IssueTracking.Modals;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModels.IssueTracking;

public class IssueDetailViewModel : BaseIssueTrackingViewModel
{
    /// <summary>
    /// Only feeds ShowBack, so a screen opened as the entry point has neither Back nor Cancel.
    /// </summary>
    private bool _isEntryPoint;

    /// <summary>
    /// The CanEdit flags below are written only by DefineEditMode. Each one gates the command built
    /// for it in InitCommands.
    /// </summary>
    private bool _canEditCategory;

    private bool _canEditType;

    private bool _canEditLocation;

    private bool _canEditCustomField;

    private bool _canOpenAssigneePicker;

    private bool _canEditPriority;

    private bool _canEditDueDate;

    private bool _canEditImpact;

    private bool _canEditDescription;

    /// <summary>
    /// Holds one row per custom field. GetCustomFields replaces the whole list, while
    /// UpdateCustomFields only changes the rows inside it.
    /// </summary>
    private ObservableList<IssueCustomFieldItemViewModel> _customFields;

    /// <summary>
    /// Comes from the navigation parameters. If absent, Initialize may find it through the
    /// annotation service once a document is loaded. Being non-null is what enables every
    /// annotation step.
    /// </summary>
    private Guid? _annotationId;
    /// <summary>
    /// Null means the screen is creating a new issue. This drives IsNewIssue, the photo picker
    /// argument and the OwnerNewIssue edit mode.
    /// </summary>
    private Guid? _issueId;

    /// <summary>
    /// Kept so the CloseAllModals subscription can be removed when Subscriptions is disposed.
    /// </summary>
    private MvxSubscriptionToken _closeAllToken;

    private readonly IAnnotationManager _annotationManager;

    private readonly IAnnotationService _annotationService;

    /// <summary>
    /// Permission levels worked out by GetEditMode. DefineEditMode turns each one into the set of
    /// CanEdit flags.
    /// </summary>
    private enum EditMode : int
    {
        OwnerNewIssue = 0,
        OwnerWithoutAssignee = 1,
        OwnerWithAssignee = 2,
        OwnerClosedIssue = 3,
        Assignee = 4,
        Everybody = 5,
    }

    public bool IsEntryPoint
    {
        get => _isEntryPoint;
        set
        {
            // ShowBack reads IsEntryPoint, so its binding is refreshed only when the value really
            // changes.
            if (SetProperty(ref _isEntryPoint, value))
            {
                RaisePropertyChanged(nameof(ShowCancel));
                RaisePropertyChanged(nameof(ShowBack));
            }
        }
    }

    public bool CanEditCategory
    {
        get => _canEditCategory;
        set
        {
            // The command is told to re-query even when SetProperty reports no change. This keeps
            // the EditCategoryCommand predicate in step with the flag, and the setters below
            // follow the same pattern.
            SetProperty(ref _canEditCategory, value);
            EditCategoryCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditType
    {
        get => _canEditType;
        set
        {
            SetProperty(ref _canEditType, value);
            EditTypeCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditLocation
    {
        get => _canEditLocation;
        set
        {
            SetProperty(ref _canEditLocation, value);
            EditLocationCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditCustomField
    {
        get => _canEditCustomField;
        set
        {
            SetProperty(ref _canEditCustomField, value);
            EditCustomFieldCommand.RaiseCanExecuteChanged();
        }
    }

    public ObservableList<IssueCustomFieldItemViewModel> CustomFields
    {
        get => _customFields;
        set => SetProperty(ref _customFields, value);
    }

    public bool CanOpenAssigneePicker
    {
        get => _canOpenAssigneePicker;
        set
        {
            SetProperty(ref _canOpenAssigneePicker, value);
            EditAssigneeCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditPriority
    {
        get => _canEditPriority;
        set
        {
            SetProperty(ref _canEditPriority, value);
            EditPriorityCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditDueDate
    {
        get => _canEditDueDate;
        set
        {
            SetProperty(ref _canEditDueDate, value);
            EditDueDateCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanEditImpact
    {
        get => _canEditImpact;
        set
        {
            // Cost and schedule impact share this one flag, so both impact commands are refreshed
            // together.
            SetProperty(ref _canEditImpact, value);
            EditCostImpactCommand.RaiseCanExecuteChanged();
            EditScheduleImpactCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// No command reads this flag. It is only exposed for binding.
    /// </summary>
    public bool CanEditDescription
    {
        get => _canEditDescription;
        set => SetProperty(ref _canEditDescription, value);
    }

    public bool IsFromAnnotation => _annotationId != null;

    public bool IsNewIssue => _issueId == null;

    /// <summary>
    /// True only for a new issue started from an annotation, where cancelling must also remove that
    /// annotation.
    /// </summary>
    public bool ShowCancel => IsFromAnnotation && IsNewIssue;

    /// <summary>
    /// Example: an existing issue opened from an annotation, not as the entry point, gives
    /// ShowCancel false and ShowBack true.
    /// </summary>
    public bool ShowBack => !ShowCancel && !IsEntryPoint;

    public string CreatedByFormatted => string.Format(
        Localize("issue_createdby"),
        IssueTrackingService.CurrentIssue.CreatedBy.FullName,
        CreatedOnInProjectTimezoneFormatted);

    /// <summary>
    /// A missing creation time falls back to the default DateTime. It is formatted with the "f"
    /// pattern (long date, short time) in the culture named by CurrentLanguage.
    /// </summary>
    public string CreatedOnInProjectTimezoneFormatted =>
        IssueTrackingService.CurrentIssue.CreatedOnInProjectTimezone.GetValueOrDefault().ToString(
            "f",
            new CultureInfo(CurrentLanguage));

    public ICommand EditCategoryCommand { get; private set; }

    public ICommand EditTypeCommand { get; private set; }

    public ICommand EditLocationCommand { get; private set; }

    public ICommand EditCustomFieldCommand { get; private set; }

    public ICommand EditAssigneeCommand { get; private set; }

    public ICommand EditPriorityCommand { get; private set; }

    public ICommand EditDueDateCommand { get; private set; }

    public ICommand EditCostImpactCommand { get; private set; }

    public ICommand EditScheduleImpactCommand { get; private set; }

    public ICommand ShowPhotosCommand { get; private set; }

    public ICommand ShowFilesCommand { get; private set; }

    public ICommand ShowCommentsCommand { get; private set; }

    public ICommand ShowDocumentCommand { get; private set; }

    public ICommand ShowHistoryCommand { get; private set; }

    public ICommand ShowCreatedByCommand { get; private set; }

    public ICommand SaveIssueCommand { get; private set; }

    public ICommand CancelCommand { get; private set; }

    public ICommand RetractCommand { get; private set; }

    public ICommand SendBackCommand { get; private set; }

    public ICommand CompleteCommand { get; private set; }

    public ICommand RejectCommand { get; private set; }

    public ICommand AcceptCommand { get; private set; }

    public ICommand ValidateCommand { get; private set; }

    public ICommand CloseIssueCommand { get; private set; }

    public ICommand ReopenIssueCommand { get; private set; }

    /// <summary>
    /// Save needs a category and a description that is not blank. A null current issue makes it
    /// false.
    /// </summary>
    private bool CanSave => IssueTrackingService.CurrentIssue?.Category != null &&
        !string.IsNullOrWhiteSpace(IssueTrackingService.CurrentIssue?.Description);

    public IssueDetailViewModel(
        IAnnotationService annotationService,
        IAnnotationManager annotationManager)
    {
        _annotationService = annotationService;
        _annotationManager = annotationManager;
    }

    public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
    {
        // Each value goes through a safe converter, so a missing or malformed entry leaves the
        // flag or id at its converted default, not a parsed value.
        IsEntryPoint = parameter.Get("isEntryPoint", StringExtensions.SafeToBool);
        _issueId = parameter.Get("issueId", StringExtensions.SafeToNullableGuid);
        _annotationId = parameter.Get("annotationId", StringExtensions.SafeToNullableGuid);
        HideProgressForNavigation();
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        EditCategoryCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectCategoryModalViewModel>(),
            () => CanEditCategory);

        EditTypeCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectTypeModalViewModel>(),
            () => CanEditType);

        EditLocationCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectLocationModalViewModel>(),
            () => CanEditLocation);

        EditCustomFieldCommand = CommandFactory.CreateCommand<IssueCustomFieldItemViewModel>(
            ShowCustomField,
            _ => CanEditCustomField);

        EditAssigneeCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectAssigneeViewModel>(),
            () => CanOpenAssigneePicker);

        EditPriorityCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectPriorityViewModel>(),
            () => CanEditPriority);

        EditDueDateCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectDueDateViewModel>(),
            () => CanEditDueDate);

        EditCostImpactCommand = CommandFactory.CreateCommand(
            () => ShowImpact(true),
            () => CanEditImpact);

        EditScheduleImpactCommand = CommandFactory.CreateCommand(
            () => ShowImpact(false),
            () => CanEditImpact);

        // For a new issue there is no id yet, so every execution passes a newly generated Guid to
        // the photo picker.
        ShowPhotosCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectPhotoViewModel, Guid?>(_issueId ?? Guid.NewGuid()));

        ShowFilesCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueSelectFileViewModel>());

        ShowCommentsCommand = CommandFactory.CreateCommand(
            () => ShowViewModel<IssueCommentViewModel>());

        ShowDocumentCommand = CommandFactory.CreateCommand(ShowDocument);

        ShowHistoryCommand = CommandFactory.CreateAsyncCommand(ShowHistory);

        ShowCreatedByCommand = CommandFactory.CreateCommand(ShowCreatedBy);

        SaveIssueCommand = CommandFactory.CreateAsyncCommand(
            SaveIssue, () => CanSave);

        CancelCommand = CommandFactory.CreateCommand(Cancel);

        RetractCommand = CommandFactory.CreateAsyncCommand(RetractIssue);

        SendBackCommand = CommandFactory.CreateAsyncCommand(SendBackIssue);

        CompleteCommand = CommandFactory.CreateAsyncCommand(CompleteIssue);

        RejectCommand = CommandFactory.CreateAsyncCommand(RejectIssue);

        // Accepting is a plain status change, with no prompt or modal.
        AcceptCommand = CommandFactory.CreateAsyncCommand(
            () => ChangeIssueStatus(IssueStatus.Accepted));

        // Validate and Close share the same flow: a modal that asks for a closing reason.
        ValidateCommand = CommandFactory.CreateAsyncCommand(CloseIssue);

        CloseIssueCommand = CommandFactory.CreateAsyncCommand(CloseIssue);

        ReopenIssueCommand = CommandFactory.CreateAsyncCommand(ReopenIssue);
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        // Any CloseAllModals message closes this screen with a default result. The unsubscribe is
        // tied to Subscriptions so it runs when they are disposed.
        _closeAllToken = _messenger.SubscribeOnMainThread<CloseAllModals>(_ => Close(default));
        Disposable
            .Create(() => _messenger.Unsubscribe<CloseAllModals>(_closeAllToken))
            .DisposeWith(Subscriptions);

        // The issue must be selected first, because GetEditMode and GetCustomFields read
        // IssueTrackingService.CurrentIssue.
        SelectIssue();
        RefreshEditMode();

        SubscribeWithPersistence(
            IssueTrackingService.ObservePropertyChanged(),
            ObserveTrackingServicePropertyChanged);
        // Issue-level changes are observed separately. ObserveTrackingServicePropertyChanged calls
        // this again whenever the service switches its current issue.
        SubscribeToCurrentIssuePropertyChanged();

        GetCustomFields();

        // The lookup runs only when no annotation id came through navigation and a document is
        // loaded to search in.
        if (_annotationId != null || !_annotationService.IsDocumentLoaded)
        {
            return;
        }

        _annotationId = _annotationService.FindAnnotationId(IssueTrackingService.CurrentIssue);
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        // Leaving the screen hides the annotation popup and redraws the annotation as unselected.
        RefreshAnnotation();
    }

    private void GetCustomFields()
    {
        CustomFields = new ObservableList<IssueCustomFieldItemViewModel>();

        // Fields are added in ascending Order. Each row gets the values belonging to its field,
        // and null entries in IssueCustomValues are skipped by the null-conditional check.
        foreach (var customField in IssueTrackingService.IssueCustomFields.OrderBy(cf => cf.Order))
        {
            var customFieldValues = IssueTrackingService.IssueCustomValues
                .Where(customValue => customValue?.FieldId == customField.Id)
                .ToList();

            var relation = IssueTrackingService.CurrentIssue.FieldValueRelations
                .FirstOrDefault(r => r.FieldId == customField.Id);
            // The selected value is the first field value whose Id equals the issue's relation
            // ValueId. With no matching relation, FirstOrDefault leaves the default.
            var customValue = customFieldValues.FirstOrDefault(v => v.Id == relation?.ValueId);

            CustomFields.Add(new IssueCustomFieldItemViewModel
            {
                Field = customField,
                Values = customFieldValues,
                SelectedValue = customValue
            });
        }
    }

    /// <summary>
    /// Reuses the existing rows and matches each by the row's Id. The set and order of fields stay
    /// as GetCustomFields built them, and only Values and SelectedValue are refreshed.
    /// </summary>
    private void UpdateCustomFields()
    {
        foreach (var customField in CustomFields)
        {
            var customFieldValues = IssueTrackingService.IssueCustomValues
                .Where(customValue => customValue?.FieldId == customField.Id)
                .ToList();

            var relation = IssueTrackingService.CurrentIssue.FieldValueRelations
                .FirstOrDefault(r => r.FieldId == customField.Id);
            var customValue = customFieldValues.FirstOrDefault(v => v.Id == relation?.ValueId);

            customField.Values = customFieldValues;
            customField.SelectedValue = customValue;
        }
    }

    private void SelectIssue()
    {
        // For a new issue nothing is selected here, and the service keeps whichever issue it
        // already holds as current.
        if (_issueId != null)
        {
            IssueTrackingService.SelectIssueItem(_issueId.Value);
        }
    }

    private void SubscribeToCurrentIssuePropertyChanged()
    {
        // With no current issue there is nothing to observe. A later CurrentIssue change on the
        // service brings the code back here.
        if (IssueTrackingService.CurrentIssue != null)
        {
            SubscribeWithPersistence(
                IssueTrackingService.CurrentIssue.ObservePropertyChanged(),
                ObserveIssuePropertyChanged);
        }
    }

    private void ShowImpact(bool isCost)
    {
        // True opens the cost impact editor and false the schedule impact editor, matching the two
        // impact commands.
        ShowViewModel<IssueSelectImpactViewModel, bool>(isCost);
    }

    private async Task ShowHistory()
    {
        // History needs a connection. When offline, a system alert is shown and navigation is
        // skipped.
        if (!IsConnected)
        {
            await AsyncAlert.ShowSystem(
                Localize("connectivity_error_title"),
                Localize("connectivity_error_message_issuehistory"),
                Localize("ok"));
            return;
        }

        ShowViewModel<IssueHistoryViewModel>();
    }

    private void ShowCreatedBy()
    {
        // Only the formatted creation time is shown, not the creator's name. The dismiss callback
        // does nothing.
        AsyncAlert.ShowText(
            CreatedOnInProjectTimezoneFormatted,
            () => { });
    }

    private void ShowDocument()
    {
        var issue = IssueTrackingService.CurrentIssue;
        // The preview opens modally and receives the document id and the issue id as an anonymous
        // parameter object.
        ShowModalViewModel<IssueDocumentPreviewViewModel>(
            true,
            null,
            new { documentId = issue.Document.Id, issueId = issue.Id });
    }

    private void ShowCustomField(IssueCustomFieldItemViewModel customField)
    {
        ShowViewModel<IssueSelectCustomFieldModalViewModel, Guid>(customField.Id);
    }

    private async Task SaveIssue()
    {
        // An existing issue has nothing to finalise here, so Save just closes the screen.
        if (!IsNewIssue)
        {
            await NavigationService.Close(this);
            return;
        }

        using (Progress())
        {
            Logger.Info(
                "Saving Issue {0}",
                IssueTrackingService.CurrentIssue.Id
            );

            // A null result means creation failed. On success the annotation is linked to the
            // created issue; on failure the annotation is removed. Both paths then close the
            // screen.
            var createdIssue = await IssueTrackingService.FinalizeNewIssueCreation();

            Logger.Info(
                "Issue {0} save result = {1}",
                IssueTrackingService.CurrentIssue.Id,
                createdIssue == null ? "failed" : "success"
                );

            if (createdIssue != null)
            {
                await UpdateAnnotation(createdIssue);
            }
            else
            {
                DeleteAnnotation();
            }
        }

        // This runs after the progress scope is disposed, so the indicator is gone before
        // navigation.
        await NavigationService.Close(this);
    }

    private void Cancel()
    {
        // The annotation is removed before closing. The Close call is not awaited.
        DeleteAnnotation();
        NavigationService.Close(this);
    }

    private void RefreshAnnotation()
    {
        if (!IsFromAnnotation)
        {
            return;
        }

        // A missing annotation is tolerated here. Otherwise its popup is hidden, its state is
        // reset to Unselected, and the manager redraws it in its own context.
        var annotationVm = _annotationService.FindAnnotation(_annotationId!.Value);

        if (annotationVm != null)
        {
            annotationVm.IsPopupShown = false;
            annotationVm.SetState(AnnotationState.Unselected);
            _annotationManager.Draw(annotationVm.Id, annotationVm.AnnotationManagerContextId, true);
        }
    }

    private async Task UpdateAnnotation(IssueModel issue)
    {
        if (!IsFromAnnotation)
        {
            return;
        }

        var annotation = _annotationService.FindAnnotation(_annotationId!.Value);

        // Linking the created issue and clearing IsTemporary turns the annotation into a permanent
        // one before it is written back through AddOrUpdate.
        annotation.Issue = issue;
        annotation.IsTemporary = false;

        Logger.Info(
            "Saving annotation {0} for issue {1}",
            annotation.Id,
            issue.Id
        );

        await _annotationService.AddOrUpdate(annotation.ToAnnotation(), false);
    }

    /// <summary>
    /// CallerMemberName fills methodName with the caller's name, such as "Cancel" or "SaveIssue",
    /// so the warning shows which flow deleted the annotation.
    /// </summary>
    private void DeleteAnnotation(
        // Parameter is just for logging.
        [CallerMemberName] string methodName = "")
    {
        if (!IsFromAnnotation)
        {
            return;
        }

        var vm = _annotationService.FindAnnotation(_annotationId!.Value);

        // The warning is logged only for issue-tracking annotations, but the removal below runs
        // for any annotation type.
        if (vm.AnnotationType == AnnotationType.IssueTracking)
        {
            Logger.Warn(
                "Deleting annotation {0} with data {1} from {2}",
                vm.Id,
                vm.Issue.Id,
                methodName
            );
        }

        _annotationService.RemoveAnnotation(vm, true);
    }

    private async Task RetractIssue()
    {
        var response = await PromptForComment(
            Localize("issues_retract_title"),
            Localize("issues_retract_confirm"),
            Localize("issue_retract_mandatory_comment"),
            Localize("issues_action_retract"));

        // PromptForComment returns null for a cancelled or blank answer, and in that case no
        // service call is made. The same rule holds in SendBack, Reopen and Reject.
        if (response == null)
        {
            return;
        }

        using (Progress())
        {
            await IssueTrackingService.RetractIssue(response);
        }
    }

    private async Task SendBackIssue()
    {
        // The confirmation text depends on the user's status. Open selects the open-state message,
        // and any other status selects the accepted-state message.
        var message = IssueTrackingService.CurrentIssue.UserStatus == IssueStatus.Open
            ? Localize("issue_mesage_state_open")
            : Localize("issue_mesage_state_accepted");
        var response = await PromptForComment(
            Localize("issues_sendback_title"),
            string.Format(Localize("issues_sendback_confirm"), message),
            Localize("issue_sendback_mandatory_comment"),
            Localize("issues_action_sendback"));

        if (response == null)
        {
            return;
        }

        using (Progress())
        {
            await IssueTrackingService.SendBackIssue(response);
        }
    }

    private async Task CompleteIssue()
    {
        var result = await ShowViewModelWithResult<IssueCompleteViewModel, IssueModel, IssueCompletionInfo>(
            IssueTrackingService.CurrentIssue);

        // A null result means the completion modal was dismissed, so no completion is sent.
        if (result != null)
        {
            using (Progress())
            {
                await IssueTrackingService.CompleteIssue(result);
            }
        }
    }

    private async Task CloseIssue()
    {
        var reason = await ShowViewModelWithResult<IssueCloseViewModel, IssueModel, string>(
            IssueTrackingService.CurrentIssue);

        // A null or empty reason cancels the close. A reason made only of whitespace is still
        // passed on.
        if (!string.IsNullOrEmpty(reason))
        {
            using (Progress())
            {
                await IssueTrackingService.CloseIssue(reason);
            }
        }
    }

    private async Task ReopenIssue()
    {
        var response = await PromptForComment(
            Localize("issues_reopen_title"),
            Localize("issues_reopen_confirm"),
            Localize("issue_reopen_mandatory_comment"),
            Localize("issues_reopen_positive_button"));

        if (response == null)
        {
            return;
        }

        using (Progress())
        {
            await IssueTrackingService.ReopenIssue(response);
        }
    }

    private async Task RejectIssue()
    {
        var response = await PromptForComment(
            Localize("issues_reject_title"),
            Localize("issues_reject_confirm"),
            Localize("issue_reject_mandatory_comment"),
            Localize("issues_action_reject"));

        if (response == null)
        {
            return;
        }

        using (Progress())
        {
            await IssueTrackingService.RejectIssue(response);
        }
    }

    private async Task<string?> PromptForComment(
        string title,
        string message,
        string error,
        string submit,
        Color? positiveBackgroundColor = null,
        bool isMultiline = false,
        string placeholder = "")
    {
        var response = await AsyncAlert.Prompt(
            title,
            message,
            submit,
            Localize("cancel"),
            placeholder,
            prefilledValue: "",
            positiveBackgroundColor: positiveBackgroundColor,
            isMultiline: isMultiline);

        // There are three outcomes. Non-blank text is returned as entered. Null, from the cancel
        // button, returns null silently. Empty or whitespace text, for example "  ", shows the
        // error alert and then returns null.
        if (!string.IsNullOrWhiteSpace(response))
        {
            return response;
        }

        if (response == null)
        {
            return null;
        }

        await AsyncAlert.ShowSystem(title, error, Localize("ok"));

        return null;
    }

    private async Task ChangeIssueStatus(IssueStatus status)
    {
        using (Progress())
        {
            // The service gets the property name, the new status and the current status as the
            // previous value.
            await IssueTrackingService.UpdateCurrentIssue(
                nameof(IssueTrackingService.CurrentIssue.Status),
                status,
                IssueTrackingService.CurrentIssue.Status);
        }
    }

    private void ObserveTrackingServicePropertyChanged(string propertyName)
    {
        switch (propertyName)
        {
            case nameof(IssueTrackingService.CurrentIssue):
                // The new current issue gets its own subscription, so its changes also reach
                // ObserveIssuePropertyChanged.
                SubscribeToCurrentIssuePropertyChanged();
                break;
        }
    }

    private void ObserveIssuePropertyChanged(string propertyName)
    {
        switch (propertyName)
        {
            case nameof(IssueModel.DescriptionWithUpdate):
            case nameof(IssueModel.Category):
            case nameof(IssueModel.IssuePriority):
                // These properties can change whether the issue may be saved, so the Save command
                // re-evaluates CanSave.
                SaveIssueCommand.RaiseCanExecuteChanged();
                break;
            case nameof(IssueModel.HasAssignee):
            case nameof(IssueModel.IsAssignee):
                // Assignment changes can move the user between edit modes, so every CanEdit flag
                // is recomputed.
                RefreshEditMode();
                break;
            case nameof(IssueModel.CreatedBy):
                RaisePropertyChanged(nameof(CreatedByFormatted));
                break;
            case nameof(IssueModel.FieldValueRelations):
                // Relation changes alter which value each custom field row shows as selected.
                UpdateCustomFields();
                break;
        }
    }

    private void RefreshEditMode()
    {
        var editMode = GetEditMode();
        DefineEditMode(editMode);
    }

    private EditMode GetEditMode()
    {
        // A new issue returns before CurrentIssue is read, so this branch does not depend on it.
        if (IsNewIssue)
        {
            return EditMode.OwnerNewIssue;
        }

        var issue = IssueTrackingService.CurrentIssue;
        // Users who may manage the issue as its owner are treated exactly like the owner.
        var isOwner = issue.IsOwner || issue.CanLoggedUserManageIssueAsOwner;

        // Closed is checked before assignment, so a closed issue with an assignee still maps to
        // OwnerClosedIssue for an owner. The two checks that follow cover every remaining owner
        // case.
        if (isOwner && issue.IsClosed)
        {
            return EditMode.OwnerClosedIssue;
        }

        if (isOwner && !issue.HasAssignee)
        {
            return EditMode.OwnerWithoutAssignee;
        }

        if (isOwner && issue.HasAssignee)
        {
            return EditMode.OwnerWithAssignee;
        }

        // Only non-owners reach this point. Example: a non-owner who is the assignee of a closed
        // issue gets Assignee mode, and DefineEditMode then still disables impact editing.
        if (issue.IsAssignee)
        {
            return EditMode.Assignee;
        }

        return EditMode.Everybody;
    }

    private void DefineEditMode(EditMode mode)
    {
        switch (mode)
        {
            // All three owner modes of an editable issue unlock every field.
            case EditMode.OwnerNewIssue:
            case EditMode.OwnerWithoutAssignee:
            case EditMode.OwnerWithAssignee:
                CanEditCategory = true;
                CanEditPriority = true;
                CanEditType = true;
                CanEditLocation = true;
                CanEditDescription = true;
                CanOpenAssigneePicker = true;
                CanEditDueDate = true;
                CanEditImpact = true;
                CanEditCustomField = true;
                break;
            case EditMode.OwnerClosedIssue:
            case EditMode.Assignee:
            case EditMode.Everybody:
                CanEditCategory = false;
                CanEditPriority = false;
                CanEditType = false;
                CanEditLocation = false;
                CanEditDescription = false;
                // In the restricted modes, the assignee picker opens only when the issue has an
                // assignee. Impact stays editable only for the assignee of an issue that is not
                // closed. Example: in Everybody mode on an assigned open issue, the picker is on
                // and impact is off.
                CanOpenAssigneePicker = IssueTrackingService.CurrentIssue.HasAssignee;
                CanEditDueDate = false;
                CanEditImpact = mode == EditMode.Assignee && !IssueTrackingService.CurrentIssue.IsClosed;
                CanEditCustomField = false;
                break;
        }
    }
}
