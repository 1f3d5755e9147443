/*
 * Manages the equipment rows of a daily report. It loads the project's equipment and activity
 * lists once, wraps each report equipment entry in an item view model with tag and activity
 * suggestions, and keeps the section title count in step with the item collection. Saving goes
 * through every item: it resolves the chosen activity and equipment tags against the cached lists
 * and creates any missing project records through the service. An item tagged with several
 * equipment records is split: the first tag stays on the existing item, and the others are created
 * as new entries and appended as new items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModelsContext;
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using MvvmCross.Localization;

namespace LannoDor.Core.ViewModels.DailyReports.Sections
{
    public class EquipmentSectionViewModel : SectionViewModel
    {
        /// <summary>
        /// Cached project equipment, filled by Initialize and extended in place whenever a save
        /// creates a record, so later lookups by id or name find it without another fetch.
        /// </summary>
        List<ProjectEquipment> _projectEquipments;
        /// <summary>
        /// Cached project activities, filled by Initialize and extended when a typed-in activity is
        /// created during a save.
        /// </summary>
        List<ProjectActivity> _projectActivities;
        readonly IDailyReportService _dailyReportService;
        readonly IContextManager _contextManager;
        /// <summary>
        /// Owned by the caller; the collection-changed subscription and every item's subscriptions
        /// are added here, so disposing it ends them all.
        /// </summary>
        readonly CompositeDisposable _subscriptions;

        /// <summary>
        /// Items.Count is inserted into the localized format; the constructor's subscription
        /// re-raises this property so the shown count follows adds and removes.
        /// </summary>
        public override string Title => string.Format(TextSource.GetText("equipment_section_title"), Items.Count);

        public System.Windows.Input.ICommand SelectItemCommand { get; private set; }

        public EquipmentSectionViewModel(
            IDailyReportService dailyReportService,
            IContextManager contextManager,
            DailyReportViewModel dailyReport,
            System.Windows.Input.ICommand selectItemCommand,
            CompositeDisposable subscriptions,
            IDeviceInfo deviceInfo,
            IAsyncToast asyncToast,
            IMvxLanguageBinder languageBinder)
            : base(DailyReportSection.Equipment, dailyReport, deviceInfo, asyncToast, languageBinder)
        {
            _dailyReportService = dailyReportService;
            _contextManager = contextManager;
            _subscriptions = subscriptions;
            SelectItemCommand = selectItemCommand;

            // Raises Title on every change to Items so bound views refresh the row count.
            Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => Items.CollectionChanged += h,
                    h => Items.CollectionChanged -= h)
                .Subscribe(_ => RaisePropertyChanged(nameof(Title)))
                .DisposeWith(_subscriptions);
        }

        public override async Task Initialize()
        {
            // Both lists are loaded before items are built because GetItemViewModels reads them
            // for suggestions and to preselect each item's activity.
            _projectEquipments = (await _dailyReportService.GetProjectEquipment(DailyReport.ProjectId)).Safe().ToList();
            _projectActivities = (await _dailyReportService.GetProjectActivities(DailyReport.ProjectId)).Safe().ToList();
            Items.AddRange(GetItemViewModels(DailyReport.Equipment));
        }

        protected override void InitCommands()
        {
            AddItemCommand = CommandFactory.CreateAsyncCommand(AddItem);
            DeleteItemCommand = CommandFactory.CreateAsyncCommand<EquipmentItemViewModel>(DeleteItem);
        }

        async Task AddItem()
        {
            // Pending edits are saved first. A previous new row with no changes and no tags
            // returns early in SaveItem and stays unsaved.
            await SaveAll();

            // The row is marked IsNew, so SaveItem creates it instead of updating it, and
            // DeleteItem sends no delete for it.
            var equipment = new DailyReportEquipment { Number = 1 };
            var item = GetItemViewModel(new EquipmentViewModel(equipment));
            item.IsNew = true;
            Items.Add(item);
            SelectItemCommand.ExecuteIfPossible(item);
        }

        public override async Task SaveAll()
        {
            // A snapshot is taken because SaveItem can append split-off items to Items while this
            // loop is running.
            foreach (var item in Items.ToArray())
                await SaveItem(item as EquipmentItemViewModel);
        }

        async Task SaveItem(EquipmentItemViewModel item)
        {
            item.Entity.ProjectActivity = await GetSelectedProjectActivity(item);
            ProjectEquipment[] projectEquipments = await GetSelectedProjectEquipments(item);

            // With no tags, an untouched new row is skipped entirely; any other row falls back to
            // the shared default equipment record.
            if (projectEquipments.None())
            {
                if (item.IsNew && !item.Entity.HasChanges)
                    return;

                ProjectEquipment defaultProjectEquipment = await GetOrCreateDefaultProjectEquipment();
                projectEquipments = new[] { defaultProjectEquipment };
            }
            else if (projectEquipments.Length > 1)
            {
                // With several tags, quantity is reset to 1 before any entries are created, so
                // each resulting entry carries quantity 1.
                item.Entity.Quantity = 1;
            }

            var vmsToAdd = new List<EquipmentViewModel>();

            if (item.IsNew)
                vmsToAdd.AddRange(await CreateNewItems(projectEquipments, item));
            else
                vmsToAdd.AddRange(await CreateOrUpdateItems(projectEquipments, item));

            // After a split, this item keeps only its first equipment as its single tag. For
            // example, tags A, B, C leave this item with A and add new items for B and C.
            if (projectEquipments.Length > 1)
                item.ResourcesDataContext.Tags.ReplaceAll(new[] { new ResourceViewModel { Id = item.Entity.ProjectEquipment.Id, Text = item.Entity.ProjectEquipment.Name } });

            UpdateViewModels(vmsToAdd.ToArray());
        }

        /// <summary>
        /// Returns null when nothing is selected. A selection whose id is not in the cache is
        /// treated as typed text: it is created as a project activity, and the selection is
        /// replaced with the new record's id and name.
        /// </summary>
        async Task<ProjectActivity> GetSelectedProjectActivity(EquipmentItemViewModel item)
        {
            if (item.ActivityDataContext.SelectedSuggestion is null)
                return null;

            Guid selectedProjectActivityId = item.ActivityDataContext.SelectedSuggestion.Id;
            ProjectActivity projectActivity = _projectActivities.FirstOrDefault(a => a.Id == selectedProjectActivityId);

            if (projectActivity is null)
            {
                projectActivity = await _dailyReportService.CreateProjectActivity(DailyReport.ProjectId, item.ActivityDataContext.SelectedSuggestion.Text.Trim());
                _projectActivities.Add(projectActivity);
                item.ActivityDataContext.SelectedSuggestion = new NewItemFromSuggestionViewModel
                {
                    Id = projectActivity.Id,
                    Text = projectActivity.Name,
                    LastUsedDate = item.ActivityDataContext.SelectedSuggestion.LastUsedDate
                };
            }

            // Runs for both found and newly created activities, storing the selection's last-used
            // date on every save.
            await _dailyReportService.UpdateProjectActivity(projectActivity, item.ActivityDataContext.SelectedSuggestion.LastUsedDate);

            return projectActivity;
        }

        /// <summary>
        /// Resolves each tag to a project equipment, creating records for tags not in the cache,
        /// and updates each record's last-used date.
        /// </summary>
        async Task<ProjectEquipment[]> GetSelectedProjectEquipments(EquipmentItemViewModel item)
        {
            ITag[] tags = item.ResourcesDataContext.Tags.ToArray();
            var projectEquipments = new List<ProjectEquipment>();
            var savedTags = new List<ITag>();
            bool tagsCreated = false;

            foreach (ITag tag in tags)
            {
                ProjectEquipment projectEquipment = _projectEquipments.FirstOrDefault(w => w.Id == tag.Id);

                if (projectEquipment is null)
                {
                    projectEquipment = await _dailyReportService.CreateProjectEquipment(DailyReport.ProjectId, tag.Text.Trim());
                    _projectEquipments.Add(projectEquipment);
                    savedTags.Add(new ResourceViewModel { Id = projectEquipment.Id, Text = projectEquipment.Name });
                    tagsCreated = true;
                }
                else
                {
                    savedTags.Add(tag);
                }

                projectEquipments.Add(projectEquipment);

                ISuggestion selectedSuggestion = item.ResourcesDataContext.Suggestions.FirstOrDefault(s => s.Id == tag.Id);
                // LastUsedDate is null when the tag has no matching suggestion, such as a newly
                // typed name.
                await _dailyReportService.UpdateProjectEquipment(projectEquipment, selectedSuggestion?.LastUsedDate);
            }

            // Tags are rewritten only when something was created, so typed tags pick up their
            // server ids and names; otherwise the collection is left untouched.
            if (tagsCreated)
                item.ResourcesDataContext.Tags.ReplaceAll(savedTags.ToArray());

            return projectEquipments.ToArray();
        }

        /// <summary>
        /// Matches by the localized default name, so the record is created at most once per loaded
        /// cache and reused after that.
        /// </summary>
        async Task<ProjectEquipment> GetOrCreateDefaultProjectEquipment()
        {
            var defaultName = TextSource.GetText("equipment_resource_name_default");
            ProjectEquipment projectEquipment = _projectEquipments.FirstOrDefault(w => w.Name == defaultName);

            if (projectEquipment is null)
            {
                projectEquipment = await _dailyReportService.CreateProjectEquipment(DailyReport.ProjectId, defaultName);
                _projectEquipments.Add(projectEquipment);
            }

            return projectEquipment;
        }

        /// <summary>
        /// Creates one entry per equipment. The first becomes this item's entity and is added to
        /// the report; the rest are returned for UpdateViewModels.
        /// </summary>
        async Task<EquipmentViewModel[]> CreateNewItems(ProjectEquipment[] projectEquipments, EquipmentItemViewModel item)
        {
            EquipmentViewModel[] vms = await CreateEquipments(projectEquipments, item);
            EquipmentViewModel firstEquipment = vms.First();

            // Not awaited, so the toast does not delay the save.
            ShowSavedToast().FireAndForget();

            DailyReport.Equipment.Add(firstEquipment);
            item.IsNew = false;
            item.Entity = firstEquipment;

            return vms.Skip(1).ToArray(); // exclude the 1st one (update current) and return created
        }

        async Task<EquipmentViewModel[]> CreateOrUpdateItems(ProjectEquipment[] projectEquipments, EquipmentItemViewModel item)
        {
            // The existing entry is retargeted to the first equipment, and the update is sent only
            // if the entity reports changes.
            item.Entity.ProjectEquipment = projectEquipments.First();

            if (item.Entity.HasChanges)
            {
                ShowSavedToast().FireAndForget();
                await _dailyReportService.UpdateEquipment(item.Entity.ToDailyReportEquipment());
            }

            // exclude the 1st one (update current) and return created
            projectEquipments = projectEquipments.Skip(1).ToArray();
            // For example, tags A and B update the existing entry with A and create one new entry
            // for B. A single tag creates nothing.
            EquipmentViewModel[] equipmentsViewModels = projectEquipments.Any() ? await CreateEquipments(projectEquipments, item) : Array.Empty<EquipmentViewModel>();

            return equipmentsViewModels;
        }

        async Task<EquipmentViewModel[]> CreateEquipments(ProjectEquipment[] projectEquipments, EquipmentItemViewModel item)
        {
            Guid[] projectEquipmentIds = projectEquipments.Select(w => w.Id).ToArray();

            // One call creates an entry for every id, all sharing this item's activity, quantity,
            // duration and notes.
            DailyReportEquipment[] equipment = await _dailyReportService.CreateEquipment(
                DailyReport.ProjectId,
                DailyReport.Id,
                projectEquipmentIds,
                item.Entity.ProjectActivity?.Id,
                item.Entity.Quantity,
                item.Entity.Duration,
                item.Entity.Notes);

            return equipment
                .Select(w =>
                {
                    // Links each created entry back to its cached project equipment by id, giving
                    // null if none matches.
                    ProjectEquipment prjEq = _projectEquipments.FirstOrDefault(pw => pw.Id == w.ProjectEquipmentId);
                    return new EquipmentViewModel(w) { ProjectEquipment = prjEq, ProjectActivity = item.Entity.ProjectActivity };
                })
                .ToArray();
        }

        /// <summary>
        /// Adds split-off entries to both the report and Items, then selects the first of them.
        /// </summary>
        void UpdateViewModels(EquipmentViewModel[] equipments)
        {
            if (equipments.None())
                return;

            DailyReport.Equipment.AddRange(equipments);
            EquipmentItemViewModel[] equipmentItemViewModels = GetItemViewModels(equipments);

            Items.AddRange(equipmentItemViewModels);
            SelectItemCommand.ExecuteIfPossible(equipmentItemViewModels.FirstOrDefault());
        }

        async Task DeleteItem(EquipmentItemViewModel item)
        {
            // The row leaves the list before the service call. New rows exist only locally, so
            // nothing is deleted remotely for them.
            Items.Remove(item);

            if (!item.IsNew)
            {
                DailyReportEquipment equipment = item.Entity.ToDailyReportEquipment();
                await _dailyReportService.DeleteEquipment(equipment);
                DailyReport.Equipment.Remove(item.Entity);
            }

            // Selection moves to the first remaining item.
            SelectItemCommand.ExecuteIfPossible(Items.FirstOrDefault());
        }

        /// <summary>
        /// Callers building many items pass shared suggestion arrays; when null, fresh arrays are
        /// built from the caches.
        /// </summary>
        EquipmentItemViewModel GetItemViewModel(
            EquipmentViewModel equipment,
            NewTagSuggestionViewModel[] equipmentSuggestions = null,
            NewItemFromSuggestionViewModel[] activitySuggestions = null)
        {
            var item = new EquipmentItemViewModel(equipment, _subscriptions)
            {
                DefaultTitle = TextSource.GetText("equipment_resource_name_default")
            };
            item.AddCommand = CommandFactory.CreateCommand(() => AddItemCommand.ExecuteIfPossible());
            // The lambda captures this item, so each row's delete command targets its own row.
            item.DeleteCommand = CommandFactory.CreateCommand(() => DeleteItemCommand.ExecuteIfPossible(item));
            item.ResourcesDataContext.Suggestions.AddRange(equipmentSuggestions ?? GetEquipmentSuggestions());
            item.ActivityDataContext.Suggestions.AddRange(activitySuggestions ?? GetActivitySuggestions());

            if (item.Entity.ProjectEquipment is not null)
            {
                item.ResourcesDataContext.Tags.Add(new ResourceViewModel
                {
                    Id = item.Entity.ProjectEquipment.Id,
                    Text = item.Entity.ProjectEquipment.Name
                });
            }

            if (item.Entity.ProjectActivity is not null)
            {
                // Preselects the suggestion matching the entity's activity. If that activity is
                // not in the suggestions, the selection becomes null.
                ISuggestion itemActivitySuggestion = item.ActivityDataContext.Suggestions.FirstOrDefault(s => s.Id == item.Entity.ProjectActivity.Id);
                item.ActivityDataContext.SelectedSuggestion = itemActivitySuggestion;
            }

            return item;
        }

        EquipmentItemViewModel[] GetItemViewModels(IEnumerable<EquipmentViewModel> equipment)
        {
            NewTagSuggestionViewModel[] equipmentSuggestions = GetEquipmentSuggestions();
            NewItemFromSuggestionViewModel[] activitySuggestions = GetActivitySuggestions();

            return equipment
                .Select(w => GetItemViewModel(w, equipmentSuggestions, activitySuggestions))
                .ToArray();
        }

        NewTagSuggestionViewModel[] GetEquipmentSuggestions()
        {
            return _projectEquipments.Safe().Select(w => new NewTagSuggestionViewModel { Id = w.Id, Text = w.Name, LastUsedDate = w.LastUsedDate }).ToArray();
        }

        NewItemFromSuggestionViewModel[] GetActivitySuggestions()
        {
            return _projectActivities.Safe().Select(a => new NewItemFromSuggestionViewModel { Id = a.Id, Text = a.Name, LastUsedDate = a.LastUsedDate }).ToArray();
        }
    }
}
