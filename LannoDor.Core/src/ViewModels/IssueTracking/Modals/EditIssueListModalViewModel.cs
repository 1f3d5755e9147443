/*
 * Backs a modal that creates or edits one entry in one of four issue lists: types, categories,
 * locations or values of a custom field. Prepare must run first. It reads the navigation parameter
 * and sets the mode. It then either deserializes the passed string or builds a new active entry
 * for the current project, and keeps that as the original value. Save trims the input and copies
 * the original into a new object of the mode's type with the edited title, plus the acronym for
 * categories. It shows a localized alert when a required value is blank, otherwise calls the
 * matching create or update service method and closes on success. Delete sends the original to the
 * mode's delete method and also closes on success.
 */
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class EditIssueListModalViewModel : BaseIssueTrackingViewModel, IMvxViewModel<EditIssueListModalNavModel>
{
    private IssueListModalMode _mode;
    private string _title;
    private string _issueListTitle;
    private string _acronym;
    private IssueStatus _status;
    /// <summary>
    /// Entry as it stood when the modal opened. Save and Copy never write to it, so GetIsDirty can
    /// compare edits against it and Delete sends it unchanged.
    /// </summary>
    private IIssueList _originalValue;
    private bool _isEditing;
    /// <summary>
    /// Used only in CustomField mode: Prepare writes it onto the original value, and it is used to
    /// look up the field's title for the heading.
    /// </summary>
    private Guid? _customFieldId;

    public IssueListModalMode Mode
    {
        get { return _mode; }
        set { SetProperty(ref _mode, value); }
    }

    public string Title
    {
        get { return _title; }
        set { SetProperty(ref _title, value); }
    }

    public string IssueListTitle
    {
        get { return _issueListTitle; }
        set
        {
            // OkCommand's can-execute compares this title with the original, so it is re-evaluated
            // on every change.
            if (SetProperty(ref _issueListTitle, value))
            {
                OkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Acronym
    {
        get { return _acronym; }
        set
        {
            if (SetProperty(ref _acronym, value))
            {
                OkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IssueStatus Status
    {
        get { return _status; }
        set { SetProperty(ref _status, value); }
    }

    public ICommand OkCommand { get; private set; }

    public ICommand DeleteCommand { get; private set; }

    /// <summary>
    /// Only categories carry an acronym, so the acronym field and its dirty check apply in Category
    /// mode alone.
    /// </summary>
    public bool HasAcronym => Mode == IssueListModalMode.Category;

    /// <summary>
    /// Null when the id is null or no field has it; string.Format then inserts an empty string into
    /// the heading.
    /// </summary>
    private string CustomFieldName => IssueTrackingService.IssueCustomFields.FirstOrDefault(f => f.Id == _customFieldId)?.Title;

    public void Prepare(EditIssueListModalNavModel parameter)
    {
        var value = parameter.Value;
        Mode = parameter.Mode;
        Status = parameter.Status;
        _isEditing = parameter.IsEditing;
        // Must be stored before GetLocalizedTitle runs, because the custom-value heading reads
        // CustomFieldName.
        _customFieldId = parameter.CustomFieldId;

        Title = GetLocalizedTitle(Mode, _isEditing);

        switch (Mode)
        {
            case IssueListModalMode.Type:
                _originalValue = GetValue<IssueType>(value);
                break;
            case IssueListModalMode.Category:
                var issueCategory = GetValue<IssueCategory>(value);
                _originalValue = issueCategory;

                // Set here rather than with the shared title at the end, since only categories
                // have an acronym.
                Acronym = issueCategory.Acronym;
                break;
            case IssueListModalMode.Location:
                _originalValue = GetValue<IssueLocation>(value);
                break;
            case IssueListModalMode.CustomField:
                _originalValue = GetValue<IssueCustomValue>(value);

                // The field id from navigation replaces whatever the deserialized or new value
                // carried, so the save targets that field.
                if (_customFieldId.HasValue && _originalValue is IssueCustomValue customValue)
                {
                    customValue.FieldId = _customFieldId.Value;
                }

                break;
            default:
                throw new NotSupportedException();
        }

        // Assigning through the property raises OkCommand's can-execute change; in edit mode the
        // title equals the original, so the command starts disabled.
        IssueListTitle = _originalValue.Title;
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        // In edit mode OkCommand stays disabled until the title or acronym differs from the
        // original; validation of blank values happens in Save instead.
        OkCommand = CommandFactory.CreateAsyncCommand(Save, () => GetIsDirty());

        DeleteCommand = CommandFactory.CreateAsyncCommand(Delete);
    }

    private async Task Save()
    {
        // Trimming before validation makes a whitespace-only title count as empty: "  " becomes ""
        // and triggers the alert.
        _issueListTitle = _issueListTitle?.Trim();
        Acronym = Acronym?.Trim();

        var result = false;
        // There is no default branch, so an unknown mode leaves result false and the modal stays
        // open.
        switch (Mode)
        {
            case IssueListModalMode.Type:
                result = await CreateOrUpdateIssueType();
                break;
            case IssueListModalMode.Category:
                result = await CreateOrUpdateIssueCategory();
                break;
            case IssueListModalMode.Location:
                result = await CreateOrUpdateIssueLocation();
                break;
            case IssueListModalMode.CustomField:
                result = await CreateOrUpdateIssueCustomValue();
                break;
        }

        if (result)
        {
            await NavigationService.Close(this);
        }
    }

    private async Task<bool> CreateOrUpdateIssueType()
    {
        // Works on a copy, so a failed validation or service call leaves the original intact for
        // dirty checks and retries.
        var issueType = Copy<IssueType>(_originalValue);
        issueType.Title = _issueListTitle;

        if (string.IsNullOrEmpty(issueType.Title))
        {
            var error = Localize("enter_value") + " " + Localize("issue_title");
            await AsyncAlert.ShowSystem(error, "", Localize("ok"));

            return false;
        }

        // The service call runs inside the scope returned by Progress(); its boolean result is
        // what Save uses to decide whether to close.
        using (Progress())
        {
            return _isEditing ? await IssueTrackingService.UpdateIssueTypes(issueType) : await IssueTrackingService.CreateIssueType(issueType);
        }
    }

    private async Task<bool> CreateOrUpdateIssueCategory()
    {
        // Collects every missing field into one message. With both blank it joins the acronym and
        // title labels with "and" after the "enter value" prefix.
        var error = string.Empty;
        var issueCategory = Copy<IssueCategory>(_originalValue);
        issueCategory.Title = _issueListTitle;
        issueCategory.Acronym = Acronym;

        if (string.IsNullOrEmpty(issueCategory.Acronym))
        {
            error = Localize("issue_category_acronym");
        }

        if (string.IsNullOrEmpty(issueCategory.Title))
            error = string.IsNullOrEmpty(error) ? Localize("issue_title") : $"{error} {Localize("and")} {Localize("issue_title")}";

        if (!string.IsNullOrEmpty(error))
        {
            error = Localize("enter_value") + " " + error;
            await AsyncAlert.ShowSystem(error, "", Localize("ok"));

            return false;
        }

        using (Progress())
        {
            return _isEditing ? await IssueTrackingService.UpdateIssueCategory(issueCategory) : await IssueTrackingService.CreateIssueCategory(issueCategory);
        }
    }

    private async Task<bool> CreateOrUpdateIssueLocation()
    {
        var issueLocation = Copy<IssueLocation>(_originalValue);
        issueLocation.Title = _issueListTitle;

        if (string.IsNullOrEmpty(issueLocation.Title))
        {
            var error = Localize("enter_value") + " " + Localize("issue_title");
            await AsyncAlert.ShowSystem(error, "", Localize("ok"));

            return false;
        }

        using (Progress())
        {
            return _isEditing ? await IssueTrackingService.UpdateIssueLocation(issueLocation) : await IssueTrackingService.CreateIssueLocation(issueLocation);
        }
    }

    private async Task<bool> CreateOrUpdateIssueCustomValue()
    {
        var issueCustomValue = Copy<IssueCustomValue>(_originalValue);
        issueCustomValue.Title = _issueListTitle;
        // Copy does not carry FieldId, so it is taken from the original, which Prepare may have
        // set from the navigation parameter.
        issueCustomValue.FieldId = ((IssueCustomValue)_originalValue).FieldId;

        if (string.IsNullOrEmpty(issueCustomValue.Title))
        {
            var error = Localize("enter_value") + " " + Localize("issue_title");
            await AsyncAlert.ShowSystem(error, "", Localize("ok"));

            return false;
        }

        using (Progress())
        {
            return _isEditing
                ? await IssueTrackingService.UpdateIssueCustomValue(issueCustomValue)
                : await IssueTrackingService.CreateIssueCustomValue(issueCustomValue);
        }
    }

    private async Task Delete()
    {
        bool result;
        using (Progress())
        {
            switch (Mode)
            {
                case IssueListModalMode.Type:
                    // Each cast matches the type Prepare built for the same mode, so it yields the
                    // stored object.
                    result = await IssueTrackingService.DeleteIssueType(_originalValue as IssueType);
                    break;
                case IssueListModalMode.Category:
                    result = await IssueTrackingService.DeleteIssueCategory(_originalValue as IssueCategory);
                    break;
                case IssueListModalMode.Location:
                    result = await IssueTrackingService.DeleteIssueLocation(_originalValue as IssueLocation);
                    break;
                case IssueListModalMode.CustomField:
                    result = await IssueTrackingService.DeleteIssueCustomValue(_originalValue as IssueCustomValue);
                    break;
                default:
                    // Prepare throws for any other mode, and false here keeps the modal open.
                    result = false;
                    break;
            }
        }

        if (result)
        {
            await NavigationService.Close(this);
        }
    }

    private T GetValue<T>(string value)
        where T : IIssueList, new()
    {
        // A null string means a new entry, which gets a fresh id, is active and belongs to the
        // current project. Any other string is deserialized into T.
        return value == null
            ? new T
            {
                Id = Guid.NewGuid(),
                IsActive = true,
                ProjectId = IssueTrackingService.CurrentProjectId
            }
            : value.Deserialize<T>();
    }

    private string GetLocalizedTitle(IssueListModalMode mode, bool isEditing)
    {
        switch (mode)
        {
            case IssueListModalMode.Type:
                return isEditing ? Localize("issues_edit_list") : Localize("issues_create_list");
            case IssueListModalMode.Category:
                return isEditing ? Localize("issues_edit_category") : Localize("issues_create_category");
            case IssueListModalMode.Location:
                return isEditing ? Localize("issues_edit_location") : Localize("issues_create_location");
            case IssueListModalMode.CustomField:
                // The custom-value format strings take the field's title as their argument.
                return isEditing ? string.Format(Localize("issues_edit_custom_value"), CustomFieldName) : string.Format(Localize("issues_create_custom_value"), CustomFieldName);
            default:
                return string.Empty;
        }
    }

    private bool GetIsDirty()
    {
        // A new entry can always be submitted.
        if (!_isEditing)
            return true;

        if (HasAcronym)
            return !((IssueCategory)_originalValue).Acronym.Equals(Acronym) || !_originalValue.Title.Equals(IssueListTitle);

        return !_originalValue.Title.Equals(IssueListTitle);
    }

    /// <summary>
    /// Copies only the fields shared by all list entries; the caller must set type-specific data
    /// such as the acronym or FieldId.
    /// </summary>
    private T Copy<T>(IIssueList original)
        where T : IIssueList, new() => new T
        {
            Id = original.Id,
            IsActive = original.IsActive,
            ProjectId = original.ProjectId,
            Title = original.Title
        };
}
