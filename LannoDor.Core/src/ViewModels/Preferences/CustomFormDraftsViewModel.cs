/*
 * Lists saved custom form drafts for one organization and project and returns the chosen draft to
 * its caller. Prepare stores the ids. Initialize loads the drafts and the project's forms to build
 * each row's name and local save date, and HasDrafts tracks whether the list is empty. In editing
 * mode taps do not select. DeleteDraft asks for confirmation, deletes the draft in the service and
 * the list, and leaves editing mode when nothing remains. CancelCommand closes with null.
 */
using System;
using System.Windows.Input;
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Core.Converters;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class CustomFormDraftsViewModel
        : BaseViewModel<CustomFormDraftsNavModel, CustomFormDraft>
    {
        private readonly ICustomFormService _customFormService;

        private Guid _organizationId;
        private Guid _projectId;
        private bool _hasDrafts;
        private bool _isEditing;

        public ObservableList<CustomFormDraftItemViewModel> Drafts { get; } = [];

        public CustomFormDraftsViewModel(ICustomFormService customFormService)
            => _customFormService = customFormService;

        public string Title => Localize("custom_forms_drafts");

        public string EmptyText => Localize("custom_forms_drafts_empty");

        public bool HasDrafts
        {
            get => _hasDrafts;
            private set => SetProperty(ref _hasDrafts, value);
        }

        public bool IsEditing
        {
            get => _isEditing;
            private set
            {
                if (SetProperty(ref _isEditing, value))
                {
                    // EditingTitle is re-raised only when the value actually changes, since
                    // SetProperty returns false otherwise.
                    RaisePropertyChanged(() => EditingTitle);
                }
            }
        }

        public string EditingTitle => IsEditing ? Localize("done") : Localize("edit");

        public ICommand SelectDraftCommand { get; private set; }

        public ICommand DeleteDraftCommand { get; private set; }

        public ICommand ToggleEditingModeCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        protected override void InitCommands()
        {
            base.InitCommands();

            SelectDraftCommand = CommandFactory.CreateAsyncCommand<CustomFormDraftItemViewModel>(SelectDraft);
            DeleteDraftCommand = CommandFactory.CreateAsyncCommand<CustomFormDraftItemViewModel>(DeleteDraft);
            // With no drafts this always sets false, so edit mode cannot be entered on an empty
            // list. Otherwise it flips the current value.
            ToggleEditingModeCommand = CommandFactory.CreateCommand(() => IsEditing = HasDrafts && !IsEditing);
            CancelCommand = CommandFactory.CreateAsyncCommand(() => Close(null));
        }

        public override void Prepare(CustomFormDraftsNavModel parameter)
        {
            _organizationId = parameter.OrganizationId;
            _projectId = parameter.ProjectId;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            var drafts = await _customFormService.GetDrafts(_organizationId, _projectId);
            var projectForms = await _customFormService.GetProjectForms(_organizationId, _projectId);
            // ToDictionary throws on duplicate form ids, which fails the whole load.
            var formNames = projectForms.ToDictionary(f => f.Id, f => f.Name);
            var dateConverter = new DateConverter();

            Drafts.AddRange(drafts.Select(draft =>
            {
                // The project's current form name wins. The name stored on the draft is used only
                // when its form id is not among the project forms.
                var name = formNames.TryGetValue(draft.FormId, out var formName)
                    ? formName
                    : draft.FormName;

                // SpecifyKind only relabels DateSaved as UTC without shifting it, then ToLocalTime
                // converts it. For example, a draft saved at 10:00 shows as 12:00 in a UTC+2 time
                // zone, before formatting.
                var savedDate = dateConverter.Convert(
                    new DateTimeOffset(DateTime.SpecifyKind(draft.DateSaved, DateTimeKind.Utc)).ToLocalTime(),
                    typeof(string),
                    "docRevisionFormat",
                    System.Globalization.CultureInfo.CurrentCulture) as string;

                return new CustomFormDraftItemViewModel(draft, name, savedDate);
            }));

            // Set here after loading and otherwise only in DeleteDraft.
            HasDrafts = Drafts.Count > 0;
        }

        private async Task SelectDraft(CustomFormDraftItemViewModel item)
        {
            // Taps while editing are ignored, so rows respond only to delete in that mode.
            if (item == null || IsEditing)
            {
                return;
            }

            await Close(item.Draft);
        }

        private async Task DeleteDraft(CustomFormDraftItemViewModel item)
        {
            if (item == null)
                return;

            var shouldDelete = await AsyncAlert.ShowSystem(
                Localize("custom_forms_draft_delete_title"),
                Localize("custom_forms_draft_delete_message"),
                Localize("delete"),
                Localize("cancel"));

            if (!shouldDelete)
                return;

            // The service delete runs first. If it throws, the row stays in the list and HasDrafts
            // is unchanged.
            await _customFormService.DeleteDraft(item.Draft.Id);

            Drafts.Remove(item);
            HasDrafts = Drafts.Count > 0;

            if (!HasDrafts)
            {
                // Leaves edit mode once the last draft is gone, which also switches EditingTitle
                // back to the edit label.
                IsEditing = false;
            }
        }
    }
}
