/*
 * Builds and persists a project's preferences screen with three parts: sheet-text search options,
 * push notification toggles and e-mail notification toggles (including per-workflow-type toggles).
 * Start creates the two search rows, and Initialize adds the notification rows, raises
 * GroupedPreferencesItems after each batch, loads the current values concurrently and wires the
 * two search rows to each other. Initialize dereferences the search rows built by
 * AddSearchSettings, so Start must have run before it. Rows stay disabled until their value has
 * been loaded, and on Close each group is compared with the loaded snapshot and saved in the
 * background only when it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Preferences;
using ViewModels;

namespace LannoDor.Core.ViewModels;

public class ProjectSettingsViewModel : BasePreferencesViewModel
{
    private readonly IProjectBrowseService _browseService;
    private readonly IProjectService _projectService;
    private readonly ISheetTextService _sheetService;
    private readonly INotificationService _notificationService;
    private readonly IConnectivityService _connectivityService;
    private readonly IDeviceInfo _deviceInfo;
    private readonly IWorkflowService _workflowService;
    private readonly IFeatureService _featureService;

    /// <summary>
    /// Loaded in Initialize; its Id keys every settings, size-estimate and save call, and its
    /// OrganizationId is used for the license lookup.
    /// </summary>
    private Project _project;
    /// <summary>
    /// Snapshot of the project's search settings, set only by GetSearchSettings;
    /// SaveSyncDocumentText compares against it and UpdateDocumentSearch and
    /// UpdateSearchOnRevisions write the new values into it.
    /// </summary>
    private ProjectSettings _projectSettings;
    /// <summary>
    /// Decides whether daily-report e-mail rows and workflow e-mail rows exist;
    /// GetWorkflowEmailNotificationSettings and SaveWorkflowEmailNotificationSettings read it, so
    /// it must be assigned before the concurrent loads start.
    /// </summary>
    private LicensedModules _licensedModules;
    private WorkflowType[] _workflowTypes;

    private PreferencesItem _syncDocumentText;
    private PreferencesItem _syncLastRevisions;
    
    private PreferencesItem _publishNotificationsPush;
    private PreferencesItem _issueOwnerNotificationsPush;
    private PreferencesItem _issueAssigneeNotificationsPush;
    private PreferencesItem _dailyReportCreatedNotificationsPush;
    private PreferencesItem _dailyReportAssignedNotificationPush;
    private PreferencesItem _dailyReportAccountDeletedNotificationPush;
    
    private PreferencesItem _publishNotificationsEmail;
    private PreferencesItem _itemsRelatedToDeletedUsersEmail;
    private PreferencesItem _issueOwnerNotificationsEmail;
    private PreferencesItem _issueAssigneeNotificationsEmail;
    private PreferencesItem _dailyReportCreatedNotificationsEmail;
    private PreferencesItem _dailyReportsAssignedNotificationEmail;
    
    /// <summary>
    /// Server-side values as last loaded; they stay null when offline, on WPF for push, or when the
    /// service returns nothing, and the save methods then treat every value as changed.
    /// </summary>
    private NotificationInstallationSettings _emailNotificationSettings;
    private NotificationInstallationSettings _pushNotificationSettings;
    private WorkflowNotificationInstallationSetting[] _workflowTypeEmailNotificationSettings;

    public string Title => Localize("project_settings_title");

    /// <summary>
    /// Rebuilt on every read by grouping the items on Group in order of first appearance, e.g.
    /// items with groups Search, Search, Push, Email yield three groups in that order, which is why
    /// each RaisePropertyChanged after adding rows refreshes the whole list.
    /// </summary>
    public GroupedPreferencesViewModel[] GroupedPreferencesItems => PreferencesItems.Safe().GroupBy(x => x.Group, (t, i) =>
        new { title = t, items = i }).Select(x =>
        new GroupedPreferencesViewModel(x.title, x.items.ToList())).ToArray();
    
    /// <summary>
    /// Each item's Id holds a workflow type Id, which is how loaded settings are matched to rows
    /// and how rows are mapped back to setting records when saving.
    /// </summary>
    private List<PreferencesItem> _workflowEmailPreferenceItems = new();

    public ProjectSettingsViewModel(IProjectBrowseService browseService,
        IProjectService projectService,
        ISheetTextService sheetService,
        INotificationService notificationService,
        IConnectivityService connectivityService,
        IDeviceInfo deviceInfo,
        IWorkflowService workflowService,
        IFeatureService featureService)
    {
        _browseService = browseService;
        _projectService = projectService;
        _sheetService = sheetService;
        _notificationService = notificationService;
        _connectivityService = connectivityService;
        _deviceInfo = deviceInfo;
        _workflowService = workflowService;
        _featureService = featureService;
    }

    /// <summary>
    /// Awaited steps run in order: project and workflow types first, then the rows that need no
    /// server data, then the licensed modules that gate the optional rows, then the value loads,
    /// then the change handlers.
    /// </summary>
    public override async Task Initialize()
    {
        // With no current project the id falls back to 0 and is passed on unchanged.
        var projectId = _browseService.GetCurrentProjectId().GetValueOrDefault();
        _project = await _projectService.GetSimpleProject(projectId);

        var workflowTypes = await _workflowService.GetTypes(projectId);
        // Reviewer workflow types never get a row; sorting by creation date keeps the workflow
        // rows in a fixed order between visits.
        _workflowTypes = workflowTypes.Where(t => t.Type != ProjectWorkflowHardType.Reviewers)
            .OrderBy(t => t.DateCreated).ToArray();

        // Push rows are built only off WPF, matching the WPF checks in GetPushNotificationSettings
        // and Close that skip the push load and save.
        if (!_deviceInfo.IsWPF())
            AddPushNotificationSettings();

        var emailGroupTitle = Localize("project_settings_email_title");
        AddEmailNotificationSettings(emailGroupTitle);
        // Raised here so the search, push and base e-mail rows appear before the slower license
        // request returns.
        await RaisePropertyChanged(() => GroupedPreferencesItems);

        // The license result decides whether daily-report and workflow e-mail rows are appended to
        // the same e-mail group.
        _licensedModules = await _projectService.GetLicensedModules(projectId, _project.OrganizationId.GetValueOrDefault(),
            true);

        if (_licensedModules.DailyReport)
        {
            AddDailyReportNotificationSettings(emailGroupTitle);
            await RaisePropertyChanged(() => GroupedPreferencesItems);
        }

        if (_licensedModules.Workflow)
        {
            AddWorkflowNotificationSettings(emailGroupTitle);
            await RaisePropertyChanged(() => GroupedPreferencesItems);
        }

        // The three loads touch disjoint rows and run concurrently; the e-mail load also loads
        // workflow toggles, which depends on _licensedModules already being set above.
        await Task.WhenAll(GetSearchSettings(), GetPushNotificationSettings(), GetEmailNotificationSettings());

        // Attached only after the loads complete, so the SetValue calls made while loading happen
        // before any subscription exists. Turning document-text search on or off enables the
        // latest-revisions row and sets it to the same value, so switching text search off also
        // switches latest-revisions off.
        _syncDocumentText.ObservePropertyChanged(nameof(PreferencesItem.Value)).Select(_ => _syncDocumentText.Value)
            .Cast<bool>().Subscribe(isEnabled =>
            {
                _syncLastRevisions.IsEnabled = isEnabled;
                _syncLastRevisions.SetValue(isEnabled).FireAndForget();
            });

        // Any change to the latest-revisions value, including one pushed by the handler above,
        // re-estimates the database size and rewrites the document-text label.
        _syncLastRevisions.ObservePropertyChanged(nameof(PreferencesItem.Value))
            .Subscribe(_ => GetSyncDocumentText().FireAndForget());
    }

    /// <summary>
    /// The search rows are added before base.Start so they exist, and come first in the grouped
    /// list, before Initialize uses them.
    /// </summary>
    public override void Start()
    {
        AddSearchSettings();
        base.Start();
    }

    /// <summary>
    /// Both rows start disabled: the document-text row is enabled by GetSearchSettings, and the
    /// latest-revisions row follows the document-text value.
    /// </summary>
    private void AddSearchSettings()
    {
        var group = Localize("project_settings_search");

        // The label's size placeholder is filled with an empty string until GetSyncDocumentText
        // has an estimate.
        _syncDocumentText = new PreferencesItem(false)
        {
            Name = string.Format(Localize("project_settings_text_sync"), string.Empty),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "contentSearchInPdf"
        };

        PreferencesItems.Add(_syncDocumentText);

        _syncLastRevisions = new PreferencesItem(false)
        {
            Name = Localize("project_settings_text_sync_latest_revisions"),
            IsEnabled = (bool)_syncDocumentText.Value,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "textSearchOnLatestRevisions"
        };

        PreferencesItems.Add(_syncLastRevisions);
    }
    
    /// <summary>
    /// Push rows are disabled until GetPushNotificationSettings receives a non-null settings
    /// object, so the user cannot change values that were never loaded.
    /// </summary>
    private void AddPushNotificationSettings()
    {
        var group = Localize("project_settings_push_title");

        _publishNotificationsPush = new PreferencesItem(false)
        {
            Name = Localize("project_settings_publish_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "publishedDocumentsNotification"
        };

        PreferencesItems.Add(_publishNotificationsPush);

        _issueOwnerNotificationsPush = new PreferencesItem(false)
        {
            Name = Localize("project_settings_issue_owner_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "issuesCreatedByMeNotification"
        };

        PreferencesItems.Add(_issueOwnerNotificationsPush);

        _issueAssigneeNotificationsPush = new PreferencesItem(false)
        {
            Name = Localize("project_settings_issue_assignee_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "issuesAssignedToMeNotification"
        };

        PreferencesItems.Add(_issueAssigneeNotificationsPush);

        InitDailyReportPushNotificationSettings(group);
    }
    
    /// <summary>
    /// Creates the three daily-report push rows, which GetPushNotificationSettings and
    /// SavePushNotificationSettings always read and write on non-WPF devices.
    /// </summary>
    private void InitDailyReportPushNotificationSettings(string group)
    {
        _dailyReportCreatedNotificationsPush = new PreferencesItem(true)
        {
            Name = Localize("project_settings_daily_report_created_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "dailyReportsCreatedToMeNotification"
        };

        _dailyReportAssignedNotificationPush = new PreferencesItem(true)
        {
            Name = Localize("project_settings_daily_report_assigned_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "dailyReportsAssignedToMeNotification"
        };

        _dailyReportAccountDeletedNotificationPush = new PreferencesItem(true)
        {
            Name = Localize("project_settings_daily_report_deleted_account_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "dailyReportsAccountDeletedNotification"
        };
    }

    /// <summary>
    /// These four e-mail rows are created unconditionally, so the e-mail load and save methods
    /// dereference them without null checks.
    /// </summary>
    private void AddEmailNotificationSettings(string group)
    {
        _publishNotificationsEmail = new PreferencesItem(false)
        {
            Name = Localize("project_settings_publish_notification_email"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "publishedDocumentsEmail"
        };

        PreferencesItems.Add(_publishNotificationsEmail);

        _itemsRelatedToDeletedUsersEmail = new PreferencesItem(false)
        {
            Name = Localize("project_settings_items_related_to_deleted_user_email"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "deletedUserItemsEmail"
        };

        PreferencesItems.Add(_itemsRelatedToDeletedUsersEmail);

        _issueOwnerNotificationsEmail = new PreferencesItem(false)
        {
            Name = Localize("project_settings_issue_owner_notification_email"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "issuesCreatedByMeEmail"
        };
        
        PreferencesItems.Add(_issueOwnerNotificationsEmail);

        _issueAssigneeNotificationsEmail = new PreferencesItem(false)
        {
            Name = Localize("project_settings_issue_assignee_notification_email"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "issuesAssignedToMeEmail"
        };

        PreferencesItems.Add(_issueAssigneeNotificationsEmail);
    }

    /// <summary>
    /// Called only when the daily-report module is licensed; otherwise both fields stay null, which
    /// the e-mail load and save methods check for.
    /// </summary>
    private void AddDailyReportNotificationSettings(string group)
    {
        _dailyReportCreatedNotificationsEmail = new PreferencesItem(true)
        {
            Name = Localize("project_settings_daily_report_created_notification_push"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "dailyReportsCreatedByMeEmail"
        };

        _dailyReportsAssignedNotificationEmail = new PreferencesItem(true)
        {
            Name = Localize("project_settings_daily_report_assigned_notification_email"),
            IsEnabled = false,
            IsBoolean = true,
            Group = group,
            AccessibilityIdentifier = "dailyReportsAssignedToMeEmail"
        };

        PreferencesItems.AddRange(new[] { _dailyReportCreatedNotificationsEmail, _dailyReportsAssignedNotificationEmail });
    }

    /// <summary>
    /// Adds one e-mail row per enabled workflow type, in the order sorted by Initialize, and
    /// records each row in _workflowEmailPreferenceItems for later matching.
    /// </summary>
    private void AddWorkflowNotificationSettings(string group)
    {
        foreach (var wfType in _workflowTypes)
        {
            if (wfType.IsDisabled) continue;

            // Read-only types use a localized title whose key is built from the singular name,
            // e.g. "Daily Log" gives "daily_log_localized_title"; other types show their plural
            // name as is.
            var wfName = wfType.IsReadOnly
                ? Localize($"{wfType.NameSingular.Replace(" ", "_").ToLower()}_localized_title")
                : wfType.NamePlural;
            
            // The row Id is the workflow type Id, and the accessibility identifier replaces
            // spaces, e.g. "Daily Log" gives "workflowType_Daily_Log".
            var wfEmailNotificationPreferenceItem = new PreferencesItem(true)
            {
                Id = wfType.Id,
                Name = string.Format(Localize("project_settings_workflow_type_notification_email"), wfName),
                IsEnabled = false,
                IsBoolean = true,
                Group = group,
                AccessibilityIdentifier = "workflowType_" + wfType.NameSingular.Replace(" ", "_")
            };
            
            _workflowEmailPreferenceItems.Add(wfEmailNotificationPreferenceItem);
            PreferencesItems.Add(wfEmailNotificationPreferenceItem);
        }
    }
    
    /// <summary>
    /// The document-text row is enabled before the latest-revisions row's enabled state is taken
    /// from its value, keeping the same coupling the change handler enforces later.
    /// </summary>
    private async Task GetSearchSettings()
    {
        _projectSettings = await _projectService.GetSettings(_project.Id);
        await _syncDocumentText.SetValue(_projectSettings.SearchSetting == ProjectSearchSetting.DocumentText);
        _syncDocumentText.IsEnabled = true;
        await _syncLastRevisions.SetValue(_projectSettings.SyncSearchOnlyLastRevision);
        _syncLastRevisions.IsEnabled = (bool)_syncDocumentText.Value;
        await GetSyncDocumentText();
    }

    /// <summary>
    /// Estimates the size of the sheet-text database for the current latest-revisions choice and
    /// writes its readable size into the document-text label.
    /// </summary>
    private async Task GetSyncDocumentText()
    {
        var sizeInBytes = await _sheetService.EstimateDBSize(_project.Id, (bool)_syncLastRevisions.Value);
        _syncDocumentText.Name = String.Format(Localize("project_settings_text_sync"), FileSizeHelper.SizeSuffixFromBytes(sizeInBytes));
    }

    /// <summary>
    /// Returns without touching the rows when offline, on WPF or when nothing is returned, so the
    /// push rows then stay disabled.
    /// </summary>
    private async Task GetPushNotificationSettings()
    {
        if (!_connectivityService.IsConnected || _deviceInfo.IsWPF())
            return;
        
        _pushNotificationSettings = await _notificationService.GetInstallationSettingsForProject(_project.Id);

        // Each row is enabled right after its own value is set, so a row only becomes editable
        // once it shows the server value.
        if (_pushNotificationSettings == null)
            return;

        await _publishNotificationsPush.SetValue(_pushNotificationSettings.NotifyOfBatchPublish);
        _publishNotificationsPush.IsEnabled = true;
        
        await _issueOwnerNotificationsPush.SetValue(_pushNotificationSettings.NotifyIssueOwner);
        _issueOwnerNotificationsPush.IsEnabled = true;
        
        await _issueAssigneeNotificationsPush.SetValue(_pushNotificationSettings.NotifyIssueAssignee);
        _issueAssigneeNotificationsPush.IsEnabled = true;
        
        await _dailyReportCreatedNotificationsPush.SetValue(_pushNotificationSettings.NotifyOfDailyReportCreated);
        _dailyReportCreatedNotificationsPush.IsEnabled = true;
        
        await _dailyReportAssignedNotificationPush.SetValue(_pushNotificationSettings.NotifyOfDailyReportAssigned);
        _dailyReportAssignedNotificationPush.IsEnabled = true;
        
        await _dailyReportAccountDeletedNotificationPush.SetValue(_pushNotificationSettings.NotifyOfDailyReportAccountDeleted);
        _dailyReportAccountDeletedNotificationPush.IsEnabled = true;
    }

    /// <summary>
    /// Offline or with no default settings the e-mail rows stay disabled and the workflow toggles
    /// are not loaded either.
    /// </summary>
    private async Task GetEmailNotificationSettings()
    {
        if (!_connectivityService.IsConnected)
            return;
        
        _emailNotificationSettings = await _notificationService.GetDefaultEmailInstallationSettingsForProject(_project.Id);

        if (_emailNotificationSettings == null)
            return;

        await _publishNotificationsEmail.SetValue(_emailNotificationSettings.NotifyOfBatchPublish);
        _publishNotificationsEmail.IsEnabled = true;
        
        await _issueOwnerNotificationsEmail.SetValue(_emailNotificationSettings.NotifyIssueOwner);
        _issueOwnerNotificationsEmail.IsEnabled = true;
        
        await _issueAssigneeNotificationsEmail.SetValue(_emailNotificationSettings.NotifyIssueAssignee);
        _issueAssigneeNotificationsEmail.IsEnabled = true;
        
        await _itemsRelatedToDeletedUsersEmail.SetValue(_emailNotificationSettings.NotifyOfDeletedAccounts);
        _itemsRelatedToDeletedUsersEmail.IsEnabled = true;
        
        // The daily-report rows exist only when that module is licensed, hence the null checks.
        if (_dailyReportCreatedNotificationsEmail != null)
        {
            await _dailyReportCreatedNotificationsEmail.SetValue(_emailNotificationSettings
                .NotifyOfDailyReportCreated);
            _dailyReportCreatedNotificationsEmail.IsEnabled = true;
        }

        if (_dailyReportsAssignedNotificationEmail != null)
        {
            await _dailyReportsAssignedNotificationEmail.SetValue(_emailNotificationSettings
                .NotifyOfDailyReportAssigned);
            _dailyReportsAssignedNotificationEmail.IsEnabled = true;
        }

        // Runs after the default e-mail settings so workflow rows are loaded only when those
        // defaults were available.
        await GetWorkflowEmailNotificationSettings();
    }

    /// <summary>
    /// Each workflow row is matched to a setting by workflow type Id; rows with no matching setting
    /// stay disabled.
    /// </summary>
    private async Task GetWorkflowEmailNotificationSettings()
    {
        if (!_licensedModules.Workflow)
            return;

        _workflowTypeEmailNotificationSettings =
            await _notificationService.GetWorkflowEmailInstallationSettingsForProject(_project.Id);
        
        if (_workflowTypeEmailNotificationSettings == null)
            return;

        foreach (var wfEmailPreferenceItem in _workflowEmailPreferenceItems)
        {
            foreach (var wfTypeEmailSetting in _workflowTypeEmailNotificationSettings)
            {
                if (wfTypeEmailSetting.WorkflowTypeId != wfEmailPreferenceItem.Id)
                    continue;

                await wfEmailPreferenceItem.SetValue(wfTypeEmailSetting.IsEnabled);
                wfEmailPreferenceItem.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Saving is skipped when there are no rows; the notification saves run in the background so
    /// closing does not wait for the network.
    /// </summary>
    public override void Close(string context = null)
    {
        if (PreferencesItems.Any())
        {
            SaveSyncDocumentText();

            if (!_deviceInfo.IsWPF())
                SavePushNotificationSettings().FireAndForget();
            
            SaveEmailNotificationSettings().FireAndForget();
            
            SaveWorkflowEmailNotificationSettings().FireAndForget();
        }

        base.Close(context);
    }

    /// <summary>
    /// Only acts when the document-text row was enabled, which happens only after GetSearchSettings
    /// has set _projectSettings. A change of search mode is handled first and also carries the
    /// latest-revisions value; a change of latest-revisions alone is handled only when the mode is
    /// unchanged.
    /// </summary>
    private void SaveSyncDocumentText()
    {
        if (_syncDocumentText.IsEnabled)
        {
            var updatedValue = (bool)_syncDocumentText.Value
                ? ProjectSearchSetting.DocumentText
                : ProjectSearchSetting.Database;

            var updatedLastRevisions = (bool)_syncLastRevisions.Value;

            if (updatedValue != _projectSettings.SearchSetting)
                UpdateDocumentSearch(updatedValue, updatedLastRevisions);

            else if (updatedLastRevisions != _projectSettings.SyncSearchOnlyLastRevision)
                UpdateSearchOnRevisions(updatedLastRevisions);
        }
    }

    /// <summary>
    /// Saves the settings in the background, then either starts syncing text for online documents
    /// (document-text mode) or, for database mode, cancels any running sync and cleans up the
    /// project's sheet text on a worker thread behind a delayed progress indicator.
    /// </summary>
    private void UpdateDocumentSearch(ProjectSearchSetting updatedValue, bool updatedLastRevisions)
    {
        _projectSettings.SearchSetting = updatedValue;
        _projectSettings.SyncSearchOnlyLastRevision = updatedLastRevisions;
        _projectService.SetSettings(_projectSettings).FireAndForget();

        if (_projectSettings.SearchSetting == ProjectSearchSetting.DocumentText)
        {
            _sheetService.SyncSheetTextForOnlineDocuments(_project.Id).FireAndForget();
        }
        else
        {
            // The account is read once before the background work starts and handed to the cleanup
            // call.
            var account = AccountService.Account;
            Task.Run(async () =>
            {
                using (DelayedProgress(100, false, true, "sheet_text_sync_cleaning"))
                {
                    _sheetService.CancelRunningSyncTask(true);
                    await _sheetService.CleanUpProjectSheetText(account, _project.Id, true);
                }
            }).FireAndForget();
        }
    }

    /// <summary>
    /// Switching to latest revisions only cancels, cleans up and then resyncs on a worker thread;
    /// switching it off cancels and resyncs without cleanup.
    /// </summary>
    private void UpdateSearchOnRevisions(bool updatedLastRevisions)
    {
        _projectSettings.SyncSearchOnlyLastRevision = updatedLastRevisions;
        _projectService.SetSettings(_projectSettings).FireAndForget();

        if (updatedLastRevisions)
        {
            var account = AccountService.Account;
            Task.Run(async () =>
            {
                using (DelayedProgress(100, false, true, "sheet_text_sync_cleaning"))
                {
                    _sheetService.CancelRunningSyncTask(true);
                    await _sheetService.CleanUpProjectSheetText(account, _project.Id, false);
                    _sheetService.SyncSheetTextForOnlineDocuments(_project.Id).FireAndForget();
                }
            }).FireAndForget();
        }
        else
        {
            _sheetService.CancelRunningSyncTask(true);
            _sheetService.SyncSheetTextForOnlineDocuments(_project.Id).FireAndForget();
        }
    }
    
    /// <summary>
    /// Values that are not booleans count as true. Because &amp;&amp; binds tighter than ||, the
    /// method returns when offline or when all six values equal the loaded ones; with no loaded
    /// settings each comparison against null is false, so the values are sent.
    /// </summary>
    private async Task SavePushNotificationSettings()
    {
        // Example: a row whose Value is null gives true here.
        var publishValue = _publishNotificationsPush.Value as bool? ?? true;
        var notifyOwnerValue = _issueOwnerNotificationsPush.Value as bool? ?? true;
        var notifyAssigneeValue = _issueAssigneeNotificationsPush.Value as bool? ?? true;
        var notifyDailyReportCreatedValue = _dailyReportCreatedNotificationsPush.Value as bool? ?? true;
        var notifyDailyReportAssignedValue = _dailyReportAssignedNotificationPush.Value as bool? ?? true;
        var notifyDailyReportAccountDeleted = _dailyReportAccountDeletedNotificationPush.Value as bool? ?? true;
        
        if (!_connectivityService.IsConnected
            || publishValue == _pushNotificationSettings?.NotifyOfBatchPublish
            && notifyOwnerValue == _pushNotificationSettings?.NotifyIssueOwner
            && notifyAssigneeValue == _pushNotificationSettings?.NotifyIssueAssignee
            && notifyDailyReportCreatedValue == _pushNotificationSettings?.NotifyOfDailyReportCreated
            && notifyDailyReportAssignedValue == _pushNotificationSettings?.NotifyOfDailyReportAssigned
            && notifyDailyReportAccountDeleted == _pushNotificationSettings?.NotifyOfDailyReportAccountDeleted)
            return;

        var newSettings = new NotificationInstallationSettings
        {
            NotifyOfBatchPublish = publishValue,
            NotifyIssueOwner = notifyOwnerValue,
            NotifyIssueAssignee = notifyAssigneeValue,
            NotifyOfDailyReportCreated = notifyDailyReportCreatedValue,
            NotifyOfDailyReportAssigned = notifyDailyReportAssignedValue,
            NotifyOfDailyReportAccountDeleted = notifyDailyReportAccountDeleted,
        };
        
        await _notificationService.SetInstallationSettingsForProject(_project.Id, newSettings);
    }

    /// <summary>
    /// Same rule as the push save: offline or unchanged means no call. Missing daily-report rows
    /// give true through the null-conditional and ?? fallback, so those fields are always sent with
    /// a value.
    /// </summary>
    private async Task SaveEmailNotificationSettings()
    {
        var publishValue = _publishNotificationsEmail.Value as bool? ?? true;
        var notifyOwnerValue = _issueOwnerNotificationsEmail.Value as bool? ?? true;
        var notifyAssigneeValue = _issueAssigneeNotificationsEmail.Value as bool? ?? true;
        var notifyDeletedUserValue = _itemsRelatedToDeletedUsersEmail.Value as bool? ?? true;
        var notifyDailyReportCreatedValue = _dailyReportCreatedNotificationsEmail?.Value as bool? ?? true;
        var notifyDailyReportAssignedValue = _dailyReportsAssignedNotificationEmail?.Value as bool? ?? true;

        if (!_connectivityService.IsConnected
            || publishValue == _emailNotificationSettings?.NotifyOfBatchPublish
            && notifyOwnerValue == _emailNotificationSettings?.NotifyIssueOwner
            && notifyAssigneeValue == _emailNotificationSettings?.NotifyIssueAssignee
            && notifyDeletedUserValue == _emailNotificationSettings?.NotifyOfDeletedAccounts
            && notifyDailyReportCreatedValue == _emailNotificationSettings?.NotifyOfDailyReportCreated
            && notifyDailyReportAssignedValue == _emailNotificationSettings?.NotifyOfDailyReportAssigned)
            return;

        var newSettings = new NotificationInstallationSettings
        {
            NotifyOfBatchPublish = publishValue,
            NotifyIssueOwner = notifyOwnerValue,
            NotifyIssueAssignee = notifyAssigneeValue,
            NotifyOfDeletedAccounts = notifyDeletedUserValue,
            NotifyOfDailyReportCreated = notifyDailyReportCreatedValue,
            NotifyOfDailyReportAssigned = notifyDailyReportAssignedValue,
        };

        await _notificationService.SetDefaultEmailInstallationSettingsForProject(_project.Id, newSettings);
    }

    /// <summary>
    /// Sends one record per workflow row that has a loaded setting, using that setting's own Id
    /// rather than the workflow type Id; rows without a loaded setting are left out, and the
    /// service is called even when the list ends up empty.
    /// </summary>
    private async Task SaveWorkflowEmailNotificationSettings()
    {
        if (!_licensedModules.Workflow)
            return;
        
        var wfNotificationList = new List<WorkflowNotificationInstallationSetting>();
        foreach (var item in _workflowEmailPreferenceItems)
        {
            var settingId = _workflowTypeEmailNotificationSettings?
                .FirstOrDefault(e => e.WorkflowTypeId == item.Id)?.Id;
            if (settingId != null)
            {
                wfNotificationList.Add(new WorkflowNotificationInstallationSetting
                {
                    Id = settingId.Value,
                    IsEnabled = (bool)item.Value
                });
            }
        }

        // The whole array is sent on every close when the module is licensed, without comparing
        // against the loaded values.
        await _notificationService.SetWorkflowEmailInstallationSettingsForProject(_project.Id, wfNotificationList.ToArray());
    }
}
