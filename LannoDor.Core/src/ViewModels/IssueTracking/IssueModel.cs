/*
 * Holds one issue's data for MvvmCross views and raises property-change notifications on the UI
 * thread. Whenever an input changes, it re-raises notifications for the values derived from it:
 * the status shown to the current user, the assignee text, the tooltip, flag visibility and the
 * localized counts. UpdateModel copies a fetched Issue and its lookup entities into the
 * properties, then raises the calculated properties. History is either assigned directly or built
 * lazily from HistoryJson, Photos, ProjectUsers and CustomFields, so those must be set before
 * History is first read. Services come from the MvvmCross IoC container when the object is
 * constructed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Helpers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class IssueModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// These resolve during field initialization, so every service must already be registered
        /// in the container before any IssueModel is created.
        /// </summary>
        private readonly IAccountService _accountService = Mvx.IoCProvider.Resolve<IAccountService>();
        private readonly IIssueTrackingService _issueTrackingService = Mvx.IoCProvider.Resolve<IIssueTrackingService>();
        private readonly IMvxPluralLanguageBinder _mvxLanguageBinder = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
        public IMvxPluralLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
        /// <summary>
        /// This is a plain public field rather than a property, so assigning it raises no change
        /// notification.
        /// </summary>
        public bool CanLoggedUserManageIssueAsOwner;
        private Guid _id;
        private Project _project;
        private Document _document;
        private User _createdBy;
        private IssueType _issueType;
        private IssueLocation _issueLocation;
        private IssuePriority _issuePriority;
        private IssueCategory _category;
        private DateTimeOffset? _dueDate;
        private DateTimeOffset? _createdOn;
        private decimal? _costImpact;
        private TimeSpan? _scheduleImpact;
        private string _description;
        private IssueStatus _status;
        private DateTimeOffset _lastModified;
        private bool _isActive;
        private List<IssueTaskModel> _tasks = new List<IssueTaskModel>();
        private ObservableList<IssueComment> _comments = new ObservableList<IssueComment>();
        private List<IssueHistoryModel> _history;
        private List<Photo> _photos = new List<Photo>();
        private int _number;
        private IssueFlag _flag;
        private ObservableList<IssueFile> _files = new ObservableList<IssueFile>();

        /// <summary>
        /// Starting empty means History builds an empty list until this is set.
        /// </summary>
        private string _historyJson = string.Empty;
        private User[] _users = [];
        private IssueCustomField[] _customFields = [];
        private List<IssueCustomFieldValueRelation> _fieldValueRelations = new();

        /// <summary>
        /// Notifications are marshalled to the UI thread, so setters such as those in UpdateModel
        /// can run from background work.
        /// </summary>
        public IssueModel() => ShouldAlwaysRaiseInpcOnUserInterfaceThread(true);

        public Guid Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        public Project Project
        {
            get => _project;
            set => SetProperty(ref _project, value);
        }

        public Document Document
        {
            get => _document;
            set => SetProperty(ref _document, value);
        }

        public User CreatedBy
        {
            get => _createdBy;
            set
            {
                // The three dependent notifications below fire on every assignment, even when the
                // creator is unchanged.
                SetProperty(ref _createdBy, value);
                RaisePropertyChanged(nameof(IssueAction));
                RaisePropertyChanged(nameof(IsOwner));
                RaisePropertyChanged(nameof(IsFlagVisible));
            }
        }

        public IssueType IssueType
        {
            get => _issueType;
            set
            {
                // SetProperty returns false when the value is unchanged; the notification is
                // raised anyway, so bound views still re-read it.
                if (!SetProperty(ref _issueType, value))
                {
                    RaisePropertyChanged(nameof(IssueType));
                }
            }
        }

        public IssueLocation IssueLocation
        {
            get => _issueLocation;
            set
            {
                if (!SetProperty(ref _issueLocation, value))
                {
                    RaisePropertyChanged(nameof(IssueLocation));
                }
            }
        }

        public IssuePriority IssuePriority
        {
            get => _issuePriority;
            set => SetProperty(ref _issuePriority, value);
        }

        public IssueCategory Category
        {
            get => _category;
            set
            {
                if (!SetProperty(ref _category, value))
                {
                    RaisePropertyChanged(nameof(Category));
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (SetProperty(ref _description, value))
                {
                    RaisePropertyChanged(nameof(DescriptionWithUpdate));
                }
            }
        }
        
        /// <summary>
        /// Shares the _description backing field with Description. When the text changes and Status
        /// is not None, writing here also sends the text to the issue tracking service without
        /// awaiting it.
        /// </summary>
        public string DescriptionWithUpdate
        {
            get => _description;
            set
            {
                if (SetProperty(ref _description, value) && Status != IssueStatus.None)
                {
                    _issueTrackingService.UpdateDescription(value).FireAndForget();
                    // SetProperty has already announced DescriptionWithUpdate, so only the sibling
                    // property that reads the same field is raised here.
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        public IssueStatus Status
        {
            get => _status;
            set
            {
                if (SetProperty(ref _status, value))
                {
                    // Updates tooltip bt on status change
                    RaisePropertyChanged(nameof(ToolTipText));
                    RaisePropertyChanged(nameof(UserStatus));
                    RaisePropertyChanged(nameof(IsClosed));
                    RaisePropertyChanged(nameof(IssueAction));
                }
            }
        }

        public IssueStatus UserStatus
        {
            get
            {
                // For a user without a task, the user's status is the issue's own status.
                if (!IsAssignee)
                    return Status;

                // Tasks is not null-guarded here, but IsAssignee being true implies Tasks is
                // non-null. For example, if the issue is InProgress and this user's first task is
                // Closed, the result is Closed.
                var assignedTask = Tasks.FirstOrDefault(t => t.Assignee?.UserId == _accountService.Account?.Id);

                return assignedTask != null ? assignedTask.Status : Status;
            }
        }

        public IssueStatusAction IssueAction => this.ToIssueAction();

        public bool IsOwner => CreatedBy?.UserId == _accountService.Account?.Id;

        /// <summary>
        /// Safe() lets a null Tasks list count as having no tasks, so this and HasAssignee return
        /// false instead of throwing.
        /// </summary>
        public bool IsAssignee => Tasks.Safe().Any(t => t.Assignee?.UserId == _accountService.Account?.Id);

        public bool HasAssignee => Tasks.Safe().Any(t => t.Assignee != null);

        public bool HasDocument => Document != null;

        public bool IsClosed => Status == IssueStatus.Closed;

        public DateTimeOffset? DueDate
        {
            get => _dueDate;
            set
            {
                if (SetProperty(ref _dueDate, value))
                {
                    RaisePropertyChanged(nameof(DueDateInProjectTimezone));
                }
            }
        }

        /// <summary>
        /// Project must be set whenever DueDate has a value, because Project.Timezone is read
        /// without a null check.
        /// </summary>
        public DateTimeOffset? DueDateInProjectTimezone => DueDate?.ToTimezone(Project.Timezone).LocalDateTime;

        public DateTimeOffset? CreatedOn
        {
            get => _createdOn;
            set
            {
                if (SetProperty(ref _createdOn, value))
                {
                    RaisePropertyChanged(nameof(CreatedOnInProjectTimezone));
                }
            }
        }

        public DateTimeOffset? CreatedOnInProjectTimezone => CreatedOn?.ToTimezone(Project.Timezone).LocalDateTime;

        public decimal? CostImpact
        {
            get => _costImpact;
            set => SetProperty(ref _costImpact, value);
        }

        public TimeSpan? ScheduleImpact
        {
            get => _scheduleImpact;
            set => SetProperty(ref _scheduleImpact, value);
        }

        public string Assignees
        {
            get
            {
                // Zero assignees gives the localized unassigned text and one gives that person's
                // full name. Otherwise the count is formatted into the issue_assignees text, so 3
                // assignees become that text with 3 in place of its placeholder.
                var c = Tasks.Safe().Count(t => t.Assignee != null);

                switch (c)
                {
                    case 0:
                        return _mvxLanguageBinder.GetText("issues_unassigned");
                    case 1:
                        return Tasks.FirstOrDefault(t => t.Assignee != null)?.Assignee.FullName;
                }

                return string.Format(_mvxLanguageBinder.GetText("issue_assignees"), c);
            }
        }

        public DateTimeOffset LastModified
        {
            get => _lastModified;
            set => SetProperty(ref _lastModified, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public List<IssueTaskModel> Tasks
        {
            get => _tasks;
            set
            {
                // Dependents are raised only when a different list is assigned; adding or removing
                // tasks in place notifies nothing.
                if (SetProperty(ref _tasks, value))
                {
                    RaisePropertyChanged(nameof(HasAssignee));
                    RaisePropertyChanged(nameof(IsAssignee));
                    RaisePropertyChanged(nameof(UserStatus));
                    RaisePropertyChanged(nameof(IssueAction));
                    RaisePropertyChanged(nameof(IsFlagVisible));
                    RaisePropertyChanged(nameof(Assignees));
                }
            }
        }

        public ObservableList<IssueComment> Comments
        {
            get => _comments;
            set => SetProperty(ref _comments, value);
        }

        public List<Photo> Photos
        {
            get => _photos;
            set => SetProperty(ref _photos, value);
        }

        public ObservableList<IssueFile> Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        /// <summary>
        /// These three properties raise no notifications and do not clear the cached history, so
        /// changing them after History has been read leaves the built list unchanged.
        /// </summary>
        public string HistoryJson { get => _historyJson; set => _historyJson = value; }
        public User[] ProjectUsers { get => _users; set => _users = value; }
        public IssueCustomField[] CustomFields { get => _customFields; set => _customFields = value; }
        public List<IssueHistoryModel> History
        {
            // The list is built on the first read and cached. Assigning null makes the next read
            // rebuild it from the JSON.
            get => _history ??= GetIssueHistory();
            set => SetProperty(ref _history, value);
        }

        public int Number
        {
            get => _number;
            set
            {
                if (SetProperty(ref _number, value))
                {
                    RaisePropertyChanged(nameof(ToolTipText));
                }
            }
        }

        public IssueFlag Flag
        {
            get => _flag;
            set
            {
                // IsFlagVisible is raised even when the flag is unchanged, because it also depends
                // on ownership and assignment.
                SetProperty(ref _flag, value);
                RaisePropertyChanged(nameof(IsFlagVisible));
            }
        }
        public List<IssueCustomFieldValueRelation> FieldValueRelations
        {
            get => _fieldValueRelations;
            set => SetProperty(ref _fieldValueRelations, value);
        }

        /// <summary>
        /// True for the creator when the flag is ForReview, or for a user holding a task when the
        /// flag is ForReAssignment.
        /// </summary>
        public bool IsFlagVisible =>
            (Flag == IssueFlag.ForReview && IsOwner) ||
            (Flag == IssueFlag.ForReAssignment && IsAssignee);

        /// <summary>
        /// With Number 42 and UserStatus Open, this gives "ID: #42 - " followed by the localized
        /// Open text.
        /// </summary>
        public string ToolTipText => $"ID: #{Number} - {LocalizeIssueStatus(UserStatus)}";

        private string LocalizeIssueStatus(IssueStatus issueStatus)
        {
            return issueStatus switch
            {
                IssueStatus.None => _mvxLanguageBinder.GetText("IssueStatus_None"),
                IssueStatus.Open => _mvxLanguageBinder.GetText("IssueStatus_Open"),
                IssueStatus.InProgress => _mvxLanguageBinder.GetText("IssueStatus_InProgress"),
                IssueStatus.PendingValidation => _mvxLanguageBinder.GetText("IssueStatus_PendingValidation"),
                IssueStatus.Closed => _mvxLanguageBinder.GetText("IssueStatus_Closed"),
                _ => string.Empty
            };
        }

        /// <summary>
        /// The count selects the plural form of the resource text and is then substituted into it.
        /// A null collection counts as 0, so no photos gives the zero form with 0.
        /// </summary>
        public string NbPhotosString => string.Format(_mvxLanguageBinder.GetPluralText("x_photo", Photos?.Count ?? 0), Photos?.Count ?? 0);
        public string NbFilesString => string.Format(_mvxLanguageBinder.GetPluralText("x_file", Files?.Count ?? 0), Files?.Count ?? 0);
        public string NbCommentsString => string.Format(_mvxLanguageBinder.GetPluralText("x_comment", Comments?.Count ?? 0), Comments?.Count ?? 0);
        /// <summary>
        /// Project, Id and Document are left untouched, so Project must already be set because
        /// History conversion reads it. The other arguments are entities already resolved by the
        /// caller. Setters fire their own notifications as each field is assigned.
        /// </summary>
        public void UpdateModel(Issue newData, IList<User> users, IssueCategory category, IssueType issueType, IssuePriority issuePriority, IssueLocation issueLocation, IList<IssueCustomField> customFields)
        {
            Category = category;
            Description = newData.Description;
            CostImpact = newData.CostImpact;
            DueDate = newData.DueDate;
            LastModified = newData.LastModified;
            IssueType = issueType;
            IssueLocation = issueLocation;
            FieldValueRelations = newData.FieldValueRelations.ToList();
            ScheduleImpact = newData.ScheduleImpact;
            Status = newData.Status;
            Number = newData.Number;
            Flag = newData.Flag;
            IssuePriority = issuePriority;
            // Each task is converted with the supplied users, so each assignee resolves against
            // that list.
            Tasks = newData.Tasks.Select(t => t.ToTaskModel(users)).ToList();
            Photos = newData.Photos.ToList();
            // Assigning History here replaces any lazily built list, so HistoryJson is no longer
            // used for this instance.
            History = newData.History.Select(h => h.ToHistoryModel(newData, Project, users, customFields)).ToList();
            // Files and Comments are refilled in place, which keeps the observable collection
            // instances that views are bound to. Photos, by contrast, is given a new list.
            Files.ReplaceAll(newData.Files);
            Comments.ReplaceAll(newData.Comments);
            CreatedOn = newData.CreatedOn;
            // Assigned after Tasks, so the IsOwner and IsFlagVisible notifications it raises see
            // the new tasks.
            CreatedBy = users.FirstOrFormerUser(i => i.UserId == newData.CreatedBy, newData.CreatedBy);
            
            // In-place replacement of Files and Comments does not notify the count strings, so
            // they are refreshed explicitly here.
            RaiseCalculatedPropertyChanged();
        }

        /// <summary>
        /// Public so that code changing Comments, Photos or Files in place can refresh the counts,
        /// the action and the tooltip.
        /// </summary>
        public void RaiseCalculatedPropertyChanged()
        {
            RaisePropertyChanged(nameof(NbCommentsString));
            RaisePropertyChanged(nameof(NbPhotosString));
            RaisePropertyChanged(nameof(NbFilesString));
            RaisePropertyChanged(nameof(IssueAction));
            RaisePropertyChanged(nameof(ToolTipText));
        }

        private List<IssueHistoryModel> GetIssueHistory()
        {
            var jsonHistory = SafeDeserializeArray<IssueHistory>(_historyJson);
            // Photos are copied to an array at build time; photos added later do not reach the
            // cached history.
            return jsonHistory.Select(h => h.ToHistoryModel(Photos.ToArray(), Project, ProjectUsers, CustomFields)).ToList();
        }

        private T[] SafeDeserializeArray<T>(string value)
        {
            // A null, empty or whitespace string yields an empty array without calling the
            // deserializer.
            if (string.IsNullOrWhiteSpace(value))
                return [];

            return LannoDorMvxJsonConverter.Deserialize<T[]>(value);
        }
    }
}
