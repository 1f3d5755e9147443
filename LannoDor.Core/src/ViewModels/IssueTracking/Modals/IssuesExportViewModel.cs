/*
 * Configures a PDF export of issues: which columns to include, an optional group-by column, and an
 * order-by column with its direction. The constructor builds the fixed dropdown lists and the
 * column checklist, and that checklist includes one entry per custom field that
 * IssueTrackingService holds. Prepare must supply the IssuesExportModel before ExportCommand runs,
 * because ExportPdf writes the user's choices into that model's request and sends it. Picking a
 * group-by or order-by column forces that column into the export and locks its checkbox. Picking a
 * different one restores the earlier column's checkbox state. Done closes the dialog with true and
 * Cancel closes it with false.
 */
using System.Windows.Input;
using LannoDor.Client;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.IssueTracking.Models;
using ViewModels.IssueTracking.Modals;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssuesExportViewModel : BaseViewModel<IssuesExportModel, bool>
    {
        private readonly IssueTrackingService _issueTrackingService;
        private readonly IAsyncAlert _asyncAlert;
        /// <summary>
        /// Holds the checklist items whose Enabled was false straight after construction, which
        /// includes Number, Status and Description. ApplyDropdownSelection excludes them when it
        /// releases a column, so switching dropdowns never unlocks them.
        /// </summary>
        private readonly SelectableIssuePropertyViewModel[] _readOnlyPropertyItems;

        private IssuesExportModel _exportModel;
        /// <summary>
        /// Starts true to match the "ascending" entry listed first in OrderDirections.
        /// </summary>
        private bool _isOrderAscending = true;
        private List<SelectableIssuePropertyViewModel> _selectableCustomFields;
        private ObservableList<IssuePropertyViewModel> _groupByItems;
        private ObservableList<IssuePropertyViewModel> _orderByItems;
        private OrderDirectionViewModel[] _orderDirections;
        private IssuePropertyViewModel _selectedOrderBy;
        private IssuePropertyViewModel _selectedGroupBy;
        private ObservableList<SelectableIssuePropertyViewModel> _propertyItems;

        public bool IsOrderAscending
        {
            get => _isOrderAscending;
            set => SetProperty(ref _isOrderAscending, value);
        }

        public ObservableList<IssuePropertyViewModel> GroupByItems
        {
            get => _groupByItems;
            set => SetProperty(ref _groupByItems, value);
        }

        public ObservableList<IssuePropertyViewModel> OrderByItems
        {
            get => _orderByItems;
            set => SetProperty(ref _orderByItems, value);
        }

        public OrderDirectionViewModel[] OrderDirections
        {
            get => _orderDirections;
            set => SetProperty(ref _orderDirections, value);
        }

        /// <summary>
        /// The setter is private, so the only ways to change this are the order-by command and
        /// SetDefaultOrderBy. Both go through ApplyDropdownSelection, which keeps the column locks
        /// in step with the selection.
        /// </summary>
        public IssuePropertyViewModel SelectedOrderBy
        {
            get => _selectedOrderBy;
            private set => SetProperty(ref _selectedOrderBy, value);
        }

        public IssuePropertyViewModel SelectedGroupBy
        {
            get => _selectedGroupBy;
            private set => SetProperty(ref _selectedGroupBy, value);
        }

        public ObservableList<SelectableIssuePropertyViewModel> PropertyItems
        {
            get => _propertyItems;
            set => SetProperty(ref _propertyItems, value);
        }

        public ICommand DoneCommand
        {
            get;
            private set;
        }

        public ICommand CancelCommand
        {
            get;
            private set;
        }

        public ICommand ExportCommand
        {
            get;
            private set;
        }

        public ICommand PropertySelectedCommand
        {
            get;
            private set;
        }

        public ICommand GroupBySelectedCommand
        {
            get;
            private set;
        }

        public ICommand OrderBySelectedCommand
        {
            get;
            private set;
        }

        public ICommand OrderDirectionSelectedCommand
        {
            get;
            private set;
        }

        public IssuesExportViewModel(IssueTrackingService issueTrackingService, IAsyncAlert asyncAlert)
        {
            _issueTrackingService = issueTrackingService;
            _asyncAlert = asyncAlert;

            // The None entry uses IssueExportColumns.None, and no checklist item has that column.
            // Choosing None therefore locks nothing, but it still releases whichever column was
            // grouped before.
            GroupByItems = new ObservableList<IssuePropertyViewModel>(new IssuePropertyViewModel[]
            {
                new IssuePropertyViewModel("issue_report_export_none", IssueExportColumns.None),
                new IssuePropertyViewModel("issue_report_export_category", IssueExportColumns.Category),
                new IssuePropertyViewModel("issue_report_export_status", IssueExportColumns.Status),
                new IssuePropertyViewModel("issue_report_export_list", IssueExportColumns.List),
                new IssuePropertyViewModel("issue_report_export_location", IssueExportColumns.Location),
            });

            // The order-by columns (Number, DueDate, Priority) and the group-by columns share
            // none, so one dropdown can never release a column that the other has locked.
            OrderByItems = new ObservableList<IssuePropertyViewModel>(new IssuePropertyViewModel[]
            {
                new IssuePropertyViewModel("issue_report_export_number", IssueExportColumns.Number),
                new IssuePropertyViewModel("issue_report_export_duedate", IssueExportColumns.DueDate),
                new IssuePropertyViewModel("issue_report_export_priority", IssueExportColumns.Priority),
            });

            OrderDirections =
            [
                new OrderDirectionViewModel("ascending", true),
                new OrderDirectionViewModel("descending", false)
            ];

            // InitializeCustomFields must run first, because InitializePropertyItems passes
            // _selectableCustomFields to Concat. If that list were still null, Concat would throw
            // ArgumentNullException.
            InitializeCustomFields();
            InitializePropertyItems();

            // This is captured before any dropdown selection is applied, so it records only the
            // locks set during construction and not those added later by ApplyDropdownSelection.
            _readOnlyPropertyItems = PropertyItems
                .Where(p => !p.Enabled)
                .ToArray();
        }

        private void InitializePropertyItems()
        {
            // Number and Status are constructed with Enabled false and Selected true, so they are
            // always exported and PropertySelectedCommand cannot untick them.
            SelectableIssuePropertyViewModel[] obligatoryItems =
            [
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Number, "issue_report_export_number", IssueExportColumns.Number, false)
                {
                    Enabled = false,
                    Selected = true
                },
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Category, "issue_report_export_category", IssueExportColumns.Category, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Status, "issue_report_export_status", IssueExportColumns.Status, false)
                {
                    Enabled = false,
                    Selected = true
                },
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.List, "issue_report_export_list", IssueExportColumns.List, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Location, "issue_report_export_location", IssueExportColumns.Location, true)
            ];

            SelectableIssuePropertyViewModel[] standardProperties =
            [
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Description, "issue_report_export_description", IssueExportColumns.Description, false)
                {
                    Enabled = false,
                    Selected = true
                },
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Photos, "issue_report_export_photo", IssueExportColumns.Photos, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Assignees, "issue_report_export_assignees", IssueExportColumns.Assignees, false),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Priority, "issue_report_export_priority", IssueExportColumns.Priority, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.DueDate, "issue_report_export_duedate", IssueExportColumns.DueDate, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Comments, "issue_report_export_comments", IssueExportColumns.Comments, false),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.Document, "issue_report_export_document", IssueExportColumns.Document, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.CreatedBy, "issue_report_export_createdby", IssueExportColumns.CreatedBy, true),
                new SelectableIssuePropertyViewModel(ExportColumnsConstants.History, "issue_report_export_history", IssueExportColumns.History, false)
            ];

            // The checklist order is obligatory columns, then custom fields, then standard
            // columns. ExportPdf keeps this order when it builds ColumnIds.
            PropertyItems = new ObservableList<SelectableIssuePropertyViewModel>(
                obligatoryItems.Concat(_selectableCustomFields).Concat(standardProperties));
        }

        private void InitializeCustomFields()
        {
            _selectableCustomFields = [];
            // A null or empty field list leaves _selectableCustomFields as an empty list rather
            // than null, so the later Concat simply adds nothing.
            if (_issueTrackingService.IssueCustomFields is null || !_issueTrackingService.IssueCustomFields.Any())
            {
                return; // No custom fields to initialize
            }

            foreach (IssueCustomField field in _issueTrackingService.IssueCustomFields)
            {
                // Each custom field uses its own Id as the column id and its Title as the label,
                // and every one shares the CustomField column kind.
                _selectableCustomFields.Add(new SelectableIssuePropertyViewModel(field.Id, field.Title, IssueExportColumns.CustomField, true));
            }
        }

        /// <summary>
        /// ExportPdf reads _exportModel without a null check, so this call has to happen before the
        /// export command runs.
        /// </summary>
        public override void Prepare(IssuesExportModel parameter)
        {
            _exportModel = parameter;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            ExportCommand = CommandFactory.CreateAsyncCommand(ExportPdf);
            DoneCommand = CommandFactory.CreateAsyncCommand(Done);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
            // The can-execute check on Enabled stops the user from toggling columns that are
            // locked, whether they were locked at construction or by a dropdown selection.
            PropertySelectedCommand = CommandFactory.CreateCommand<SelectableIssuePropertyViewModel>(item => item.Selected = !item.Selected,
                                                                                                     item => item.Enabled);

            // The current selection and its private setter are passed in, so one helper serves
            // both dropdowns.
            GroupBySelectedCommand = CommandFactory.CreateCommand<IssuePropertyViewModel>(selectedGroupBy => ApplyDropdownSelection(selectedGroupBy, SelectedGroupBy, newValue => SelectedGroupBy = newValue));

            OrderBySelectedCommand = CommandFactory.CreateCommand<IssuePropertyViewModel>(selectedOrderBy => ApplyDropdownSelection(selectedOrderBy, SelectedOrderBy, newValue => SelectedOrderBy = newValue));

            OrderDirectionSelectedCommand = CommandFactory.CreateCommand<bool>(isAsc => IsOrderAscending = isAsc);
        }

        public override void Start()
        {
            base.Start();
            // SetDefaultOrderBy runs after base.Start and preselects Number through the same
            // command a user tap would use. Number is already locked, so the selection changes no
            // checkbox.
            SetDefaultOrderBy();
        }

        public void SetDefaultOrderBy()
        {
            // If no Number entry were found, orderProperty would be null, and
            // ApplyDropdownSelection would then only release the current order-by column.
            IssuePropertyViewModel orderProperty = OrderByItems.FirstOrDefault(p => p.Column == IssueExportColumns.Number);
            OrderBySelectedCommand.ExecuteIfPossible(orderProperty);
        }

        private async Task ExportPdf()
        {
            // The connectivity check happens before the progress scope opens, so an offline user
            // sees only the alert and the dialog stays open.
            if (!ConnectivityService.IsConnected)
            {
                await _asyncAlert.ShowSystem(Localize("connectivity_error_title"),
                                             Localize("connectivity_errror_message_issueexport"),
                                             Localize("ok"));
                return;
            }

            try
            {
                using (Progress())
                {
                    // The request's ContentDefinition is changed in place, so the model passed to
                    // Prepare carries the user's choices afterwards.
                    IssueExportContentDefinition exportContentDefinition = _exportModel.ExportRequest.ContentDefinition;

                    // When no group-by is selected, the GroupByColumn already in the request is
                    // left unchanged.
                    if (SelectedGroupBy is not null)
                    {
                        exportContentDefinition.GroupByColumn = SelectedGroupBy.Column;
                    }

                    // The direction is written only together with an order column. Without a
                    // selection, both values keep whatever the request already held.
                    if (SelectedOrderBy is not null)
                    {
                        exportContentDefinition.OrderByColumn = SelectedOrderBy.Column;
                        exportContentDefinition.OrderAscending = IsOrderAscending;
                    }

                    // Locked columns are Selected true, so their ids are always included. For
                    // example, with only Number, Status and Description ticked, ColumnIds lists
                    // those three ids in checklist order.
                    exportContentDefinition.ColumnIds = PropertyItems
                        .Where(p => p.Selected)
                        .Select(p => p.Id)
                        .ToList();

                    await _issueTrackingService.Export(_exportModel.FolderId, _exportModel.DocumentId, _exportModel.ExportRequest);
                    await _asyncAlert.ShowSystem(Localize("issue_export_details_title"),
                                                 Localize("issue_export_details_message"),
                                                 Localize("ok"));
                    // The dialog closes with true only after the service call and the confirmation
                    // alert have both completed.
                    DoneCommand.ExecuteIfPossible();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // OperationCanceledException is excluded by the filter and propagates. Any other
                // failure is logged, a generic error is shown, and the dialog stays open for
                // another try.
                e.LogException();
                await ShowGenericErrorMessage();
            }
        }

        /// <summary>
        /// Releases the previously chosen column and then locks the new one. For example, if
        /// Category is chosen while its box is unticked, Category is saved as unticked, forced to
        /// ticked and locked. Choosing List afterwards restores Category to unticked and re-enables
        /// it, then locks List.
        /// </summary>
        private void ApplyDropdownSelection(IssuePropertyViewModel newValue, IssuePropertyViewModel currentValue, Action<IssuePropertyViewModel> setProperty)
        {
            if (currentValue is not null)
            {
                // Read-only items are skipped here so that releasing a dropdown never re-enables a
                // column that was locked from construction.
                SelectableIssuePropertyViewModel target = PropertyItems.Except(_readOnlyPropertyItems).FirstOrDefault(p => p.Column == currentValue.Column);
                if (target is not null)
                {
                    target.Selected = target.SelectedPreviousValue;
                    target.Enabled = true;
                }
            }

            currentValue = newValue;
            // The property is updated through the setter before the new column is locked, so
            // SelectedGroupBy or SelectedOrderBy already holds the new value when the checkbox
            // changes.
            setProperty(currentValue);

            if (currentValue is not null)
            {
                // Read-only items are not excluded here. Locking an item that is already locked
                // and ticked saves true as its previous value and leaves it as it was.
                SelectableIssuePropertyViewModel target = PropertyItems.FirstOrDefault(p => p.Column == currentValue.Column);
                if (target is not null)
                {
                    // The tick state is saved before it is forced on, so that a later release can
                    // put back what the user had chosen.
                    target.SelectedPreviousValue = target.Selected;
                    target.Selected = true;
                    target.Enabled = false;
                }
            }
        }

        private async Task Done() => await Close(true);

        private async Task Cancel() => await Close(false);
    }
}
