/*
 * Lists the custom forms available to the current project's organization, lets the user filter and
 * open them, and routes each form's outcome to submit, save-as-draft or an error message.
 * Initialize drives LoadForms, which shows the locally cached forms first, then syncs from the
 * server and shows the cache again, refreshing the draft count after each pass. _allForms holds
 * the full mapped list, and Forms is always the filtered view of it produced by ApplyFilter.
 * Opening a form, whether picked directly or resumed from the drafts screen, goes through ShowForm
 * and then HandleShowResult, and each opened form is followed by another draft count refresh.
 */
using System.Globalization;
using System.Windows.Input;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Core.Bundles;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Core.Models.Navigation;
using LannoDor.Logging;
using ViewModels.Browse;
using Environment = System.Environment;

namespace LannoDor.Core.ViewModels.Preferences;

public class CustomFormSelectionViewModel(ICustomFormsService customFormsService, ICustomFormService customFormService, IProjectService projectService, IProjectBrowseService projectBrowseService) : BaseBrowseViewModel(projectBrowseService)
{
    private readonly ICustomFormsService _customFormsService = customFormsService;
    private readonly ICustomFormService _customFormService = customFormService;
    private readonly IProjectService _projectService = projectService;
    
    private Guid? _organizationId;
    private int _draftCount;

    private IReadOnlyList<CustomFormInfo> _allForms;
    private IReadOnlyList<CustomFormInfo> _forms;
    private bool _isLoaded;
    private string _filterText;
    private bool _isShowingForm;

    /// <summary>
    /// The localized label followed by the number of forms that pass the filter, such as "(3)" for
    /// three matches; it reads 0 while Forms is still null.
    /// </summary>
    public string Title => $"{Localize(Bundles.AppStrings.Menu_item_custom_forms)} ({Forms?.Count ?? 0})";
    public string BackText => Localize(Bundles.AppStrings.Projects);
    public string DraftsText => $"{Localize(Bundles.AppStrings.Custom_forms_drafts)} ({DraftCount})";

    public int DraftCount
    {
        get => _draftCount;
        private set
        {
            // DraftsText embeds the count, so it is re-raised only when the count really changes.
            if (SetProperty(ref _draftCount, value))
            {
                RaisePropertyChanged(nameof(DraftsText));
            }
        }
    }

    public bool CanShowDrafts => _customFormsService.SupportsDrafts;

    public IReadOnlyList<CustomFormInfo> Forms
    {
        get => _forms;
        private set
        {
            // Title and ShowNoFormsMessage both depend on the filtered list, so they are notified
            // together with it.
            if (SetProperty(ref _forms, value))
            {
                RaisePropertyChanged(nameof(Title));
                RaisePropertyChanged(nameof(ShowNoFormsMessage));
            }
        }
    }

    /// <summary>
    /// _isLoaded keeps the empty message hidden until the first load attempt has finished.
    /// </summary>
    public bool ShowNoFormsMessage => _isLoaded && Forms.None();
    public string NoFormsMessage => Localize(Bundles.AppStrings.Custom_forms_empty);

    public string FilterText
    {
        get => _filterText;
        set
        {
            // Every change to the text re-filters the whole _allForms list at once.
            if (SetProperty(ref _filterText, value))
            {
                ApplyFilter();
            }
        }
    }

    public bool IsShowingForm
    {
        get => _isShowingForm;
        private set => SetProperty(ref _isShowingForm, value);
    }

    public ICommand SelectFormCommand { get; private set; }
    public ICommand ShowDraftsCommand { get; private set; }
    public ICommand CancelFormCommand { get; private set; }

    protected override void InitCommands()
    {
        base.InitCommands();
        SelectFormCommand = CommandFactory.CreateAsyncCommand<CustomFormInfo>(SelectForm);
        ShowDraftsCommand = CommandFactory.CreateAsyncCommand(ShowDrafts);
        CancelFormCommand = CommandFactory.CreateAsyncCommand(() => _customFormsService.CancelForm());
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        using (Progress(true, false, Bundles.AppStrings.Progress_loading))
        {
            try
            {
                // _isLoaded is set in finally, so a failing load still lets the empty-state
                // message appear instead of leaving the page blank.
                await LoadForms();
            }
            finally
            {
                _isLoaded = true;
                await RaisePropertyChanged(nameof(ShowNoFormsMessage));
            }
        }
    }

    private async Task LoadForms()
    {
        // This second progress handle is released early below once cached forms exist, so the user
        // can browse the cache while the server sync runs.
        using var overlay = Progress(false, true, Bundles.AppStrings.Progress_loading);

        var project = await _projectService.GetSimpleProject(ProjectId);
        // With no organization, no forms are loaded and _organizationId stays null, which makes
        // ShowDrafts and ShowForm do nothing.
        if (!project.OrganizationId.HasValue)
        {
            return;
        }

        _organizationId = project.OrganizationId.Value;
        await ShowCachedForms();
        
        await RefreshDraftCount();

        if (_allForms.Count > 0)
        {
            overlay.Dispose();
        }
        
        // The sync is wrapped in Safe, and the cache is then read again so that any forms the sync
        // brought in appear.
        await _customFormService.SyncDown(ProjectId).Safe();
        await ShowCachedForms();
        
        await RefreshDraftCount();
    }

    private async Task ShowCachedForms()
    {
        var forms = await _customFormService.GetProjectForms(_organizationId.Value, ProjectId);
        // Ids are stored as invariant-culture strings, such as 42 becoming "42", and SelectForm
        // parses them back to long.
        _allForms = forms
            .Select(f => new CustomFormInfo
            {
                Id = f.Id.ToString(CultureInfo.InvariantCulture),
                Name = f.Name,
                Description = f.Description
            })
            .ToList();
        
        // Re-applying the current FilterText keeps the user's search active when the list reloads
        // after the sync.
        ApplyFilter();
    }

    private async Task RefreshDraftCount()
    {
        // The count is left as it is when drafts are not supported or there is no organization.
        if(_organizationId.HasValue && CanShowDrafts)
        {
            var drafts = await _customFormService.GetDrafts(_organizationId.Value, ProjectId);
            DraftCount = drafts.Count;
        }
    }

    /// <summary>
    /// A null _allForms, as when the project has no organization, is filtered as an empty list.
    /// </summary>
    private void ApplyFilter() => Forms = (_allForms ?? Array.Empty<CustomFormInfo>()).FilterBySearchPatterns<CustomFormInfo>(FilterText);

    private Task SelectForm(CustomFormInfo form)
    {
        // An id that does not parse as an integer is silently ignored, for example "abc" opens
        // nothing.
        return long.TryParse(form.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var formId)
            ? ShowForm(formId, form.Name)
            : Task.CompletedTask;
    }

    private async Task ShowDrafts()
    {
        if (!_organizationId.HasValue)
        {
            return;
        }

        var nav = new CustomFormDraftsNavModel
        {
            OrganizationId = _organizationId.Value,
            ProjectId = ProjectId
        };

        // Waits for the drafts screen to close and return the chosen draft, or null.
        var draft = await ShowViewModelWithResult<CustomFormDraftsViewModel, CustomFormDraftsNavModel, CustomFormDraft>(nav);
        
        // The count is read again whether or not a draft was chosen, since it may have changed
        // while the drafts screen was open.
        await RefreshDraftCount();
        
        if (draft != null)
        {
            // Prefers the form's current name from the loaded list, matched through the same
            // invariant string id, and falls back to the name stored with the draft.
            var formName = _allForms?.FirstOrDefault(f => f.Id == draft.FormId.ToString(CultureInfo.InvariantCulture))?.Name
                           ?? draft.FormName;
            
            await ShowForm(draft.FormId, formName, draft);
        }
    }

    private async Task ShowForm(long formId, string formName, CustomFormDraft draft = null)
    {
        // IsShowingForm stays true while the form runs, and the finally block clears it even when
        // loading or showing throws.
        IsShowingForm = true;
        try
        {
            if (_organizationId.HasValue)
            {
                var formJson = await _customFormService.GetFormDefinition(_organizationId.Value, formId);
                // A missing definition only raises an alert when a draft is being resumed; a form
                // picked straight from the list simply returns.
                if (formJson == null)
                {
                    if (draft != null)
                    {
                        await AsyncAlert.ShowSystem(string.Empty, Localize(Bundles.AppStrings.Custom_forms_draft_form_unavailable), Localize(Bundles.AppStrings.Ok));
                    }
                    return;
                }

                var referenceDataSets = await _customFormService.GetReferenceDataJson(_organizationId.Value, formId);
                // draft?.Content is null for a new form, so the form opens empty, while a resumed
                // draft opens with its saved content.
                var result = await _customFormsService.ShowForm(formJson, referenceDataSets, draft?.Content);
                await HandleShowResult(formId, formName, draft, result);
                
                await RefreshDraftCount();
            }
        }
        finally
        {
            IsShowingForm = false;
        }
    }

    private async Task HandleShowResult(long formId, string formName, CustomFormDraft draft, CustomFormShowResult result)
    {
        // The cases are tried in order and each when guard runs once. A successful submit fails
        // the first guard and falls through to the second case, which deletes the resumed draft. A
        // failed submit shows an error and keeps the draft. A successful submit without a draft, a
        // successful save, a null result and any other outcome match no case and do nothing.
        switch (result?.Outcome)
        {
            case CustomFormShowOutcome.Submitted
                when !await _customFormService.SubmitForm(_organizationId.Value, formId, result):
                await ShowGenericErrorMessage();
                break;
            
            case CustomFormShowOutcome.Submitted when draft != null:
                await _customFormService.DeleteDraft(draft.Id);
                break;
            
            // The existing draft id is passed when a draft is being resumed, and null when the
            // form was opened fresh.
            case CustomFormShowOutcome.Saved
                when !await _customFormService.SaveDraft(_organizationId.Value, formId, formName, result, draft?.Id):
                await ShowGenericErrorMessage();
                break;
            
            case CustomFormShowOutcome.Failed:
                // Only the form id is logged at warning level, and the error text goes to the
                // debug level.
                Logger.Warn("Custom form {0} failed to show", formId);
                Logger.Debug("Custom form {0} failure detail: {1}", formId, result.ErrorMessage);
                await ShowGenericErrorMessage();
                break;
        }
    }
}
