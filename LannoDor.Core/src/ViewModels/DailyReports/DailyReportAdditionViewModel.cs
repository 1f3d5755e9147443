/*
 * Lets the user add and edit daily report entries for one group of sections, chosen at navigation
 * time. Prepare stores the report id, group, section and an optional item id. Initialize loads the
 * report from the context manager and builds the sections for that group. ViewAppeared waits for
 * that same build and then either selects the requested item or starts adding an item in the
 * requested section. Every section shares SelectItemCommand, which sets SelectedItem, so selection
 * is tracked across all sections. When the view disappears, every section is saved in list order.
 */
using MvvmCross.Localization;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModels.DailyReports.Sections;
using LannoDor.Core.ViewModelsContext;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Client;

namespace LannoDor.Core.ViewModels.DailyReports
{
    public class DailyReportAdditionViewModel : BaseViewModel<DailyReportAdditionViewModel.NavigationParams>
    {
        #region NavParams
        /// <summary>
        /// Id identifies the daily report. Group picks which sections are built. Section picks
        /// where a new item is added when InitialSelectedItemId is null.
        /// </summary>
        public class NavigationParams
        {
            public Guid Id { get; set; }
            public DailyReportGroup Group { get; set; }
            public DailyReportSection Section { get; set; }
            public Guid? InitialSelectedItemId { get; set; }
        }
        #endregion
        
        #region Vars
        private Guid _dailyReportId;
        private DailyReportViewModel _dailyReport;
        private Task _initGroupTask;

        public ObservableList<ObservationViewModel> _observations;
        public ObservableList<ObservationViewModel> Observations
        {
            get => _observations;
            set => _observations = value;
        }
        #endregion

        #region Properties
        private ISectionItemViewModel _selectedItem;
        public ISectionItemViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (SetProperty(ref _selectedItem, value))
                {
                    RefreshSelectedItem();
                }
            }
        }

        private DailyReportGroup _group;
        public DailyReportGroup Group
        {
            get => _group;
            set => SetProperty(ref _group, value);
        }
        
        public ICommand SelectItemCommand { get; private set; }

        private DailyReportSection _section;
        public DailyReportSection Section
        {
            get => _section;
            set => SetProperty(ref _section, value);
        }

        public ObservableList<SectionViewModel> Sections { get; } = new ObservableList<SectionViewModel>();

        private Guid? _initialSelectedItemId;

        #endregion

        #region Services
        private readonly IDailyReportService _dailyReportService;
        private readonly IContextManager _contextManager;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IAsyncToast _asyncToast;
        private readonly IMvxLanguageBinder _languageBinder;
        #endregion

        #region Lifecycle
        public DailyReportAdditionViewModel(IDailyReportService dailyReportService, 
            IContextManager contextManager, 
            IDeviceInfo deviceInfo,
            IAsyncToast asyncToast,
            IMvxLanguageBinder languageBinder)
        {
            _dailyReportService = dailyReportService;
            _contextManager = contextManager;
            _deviceInfo = deviceInfo;
            _asyncToast = asyncToast;
            _languageBinder = languageBinder;
        }

        /// <summary>
        /// Assigns the backing fields directly, so no change notifications are raised before the
        /// view binds.
        /// </summary>
        public override void Prepare(NavigationParams @params)
        {
            _dailyReportId = @params.Id;
            _group = @params.Group;
            _section = @params.Section;
            _initialSelectedItemId = @params.InitialSelectedItemId;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            _dailyReport = _contextManager.DailyReports.Get(_dailyReportId);

            // The task is kept so that InitializeAdditionView can await the same work instead of
            // starting it again.
            _initGroupTask = InitializeGroup();
            
            await _initGroupTask;
        }

        private async Task InitializeGroup()
        {
            // Only these three groups build sections; any other value leaves Sections empty, and
            // the later selection or add step then finds nothing.
            switch (_group)
            {
                case DailyReportGroup.Resources:
                    await InitializeResources();
                    break;
                case DailyReportGroup.Observations:
                    await InitializeObservations();
                    break;
                case DailyReportGroup.Events:
                    await InitializeEvents();
                    break;
            }
        }

        private async Task InitializeResources()
        {
            // Each section receives SelectItemCommand when it is constructed, so InitCommands must
            // have assigned the command before this runs.
            var workforceSection =
                new WorkforceSectionViewModel(_dailyReportService, _contextManager, _dailyReport, SelectItemCommand, Subscriptions, _deviceInfo, _asyncToast, _languageBinder);

            var equipmentSection =
                new EquipmentSectionViewModel(_dailyReportService, _contextManager, _dailyReport, SelectItemCommand, Subscriptions, _deviceInfo, _asyncToast, _languageBinder);

            // Sections are added to the list before they are initialized, and they are then
            // initialized one after another in display order.
            Sections.Add(workforceSection);
            Sections.Add(equipmentSection);
            
            await workforceSection.Initialize();
            await equipmentSection.Initialize();
        }
        
        private async Task InitializeObservations()
        {
            var section =
                new ObservationsSectionViewModel(_dailyReportService, _contextManager, _dailyReport, SelectItemCommand, Subscriptions, _messenger, _deviceInfo, _asyncToast, _languageBinder);

            Sections.Add(section);
            
            await section.Initialize();
        }

        private async Task InitializeEvents()
        {
            var healthSafetySection =
                new HealthSafetySectionViewModel(_dailyReportService, _contextManager, _dailyReport, SelectItemCommand, Subscriptions, _deviceInfo, _asyncToast, _languageBinder);

            var visitorsSection =
                new VisitorsSectionViewModel(_dailyReportService, _contextManager, _dailyReport, SelectItemCommand, Subscriptions, _deviceInfo, _asyncToast, _languageBinder);
            
            var deliverySection =
                new DeliverySectionViewModel(_dailyReportService, _contextManager, _dailyReport, SelectItemCommand, Subscriptions, _deviceInfo, _asyncToast, _languageBinder);

            Sections.Add(healthSafetySection);
            Sections.Add(visitorsSection);
            Sections.Add(deliverySection);

            await healthSafetySection.Initialize();
            await visitorsSection.Initialize();
            await deliverySection.Initialize();
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            
            // Runs without blocking the appear callback; the awaited group task orders it after
            // initialization.
            InitializeAdditionView().FireAndForget();
        }
        
        private async Task InitializeAdditionView()
        {
            // Waits until every section and its items exist before looking one up or adding one.
            await _initGroupTask;

            if (_initialSelectedItemId != null)
            {
                // Searches the items of all sections and takes the first item whose Id matches; if
                // none matches, null is passed and the selection is cleared.
                var itemForSelect = Sections.SelectMany(s => s.Items)
                    .FirstOrDefault(si => si.Id == _initialSelectedItemId);
                
                SelectItemCommand.Execute(itemForSelect);
            }
            else
            {
                // If no section has the requested type, the null-conditional skips adding an item.
                var section = Sections.FirstOrDefault(s => s.Type == _section);
                section?.AddItemCommand.ExecuteIfPossible();
            }
        }

        public override void ViewDisappeared()
        {
            // The save is started before the base teardown and is not awaited.
            SaveAll().FireAndForget();
            
            base.ViewDisappeared();
        }
        #endregion
        
        #region Commands
        protected override void InitCommands()
        {
            base.InitCommands();

            // Selecting an item only stores it; the SelectedItem setter then refreshes the
            // IsSelected flags, and it does so only when the selection changed.
            SelectItemCommand = CommandFactory.CreateCommand<ISectionItemViewModel>(item => SelectedItem = item);
        }
        #endregion

        #region Private methods

        private async Task SaveAll()
        {
            // Sections are saved one at a time, each waiting for the previous one to finish.
            foreach (var section in Sections)
            {
                await section.SaveAll();
            }
        }
        
        private void RefreshSelectedItem()
        {
            foreach (var section in Sections.Safe())
            {
                foreach (var item in section.Items.Safe())
                {
                    // This is reference equality, so exactly the chosen instance is marked; for
                    // example, choosing item B sets B true and every other item false.
                    item.IsSelected = item == SelectedItem;
                }
            }
        }

        #endregion
    }
}
