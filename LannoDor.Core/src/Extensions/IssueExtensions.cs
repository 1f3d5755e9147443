/*
 * Converts stored issue entities to and from the view models IssueModel, IssueTaskModel and
 * IssueHistoryModel, looking up user ids in the project's user list through FirstOrFormerUser. It
 * also maps issue statuses to theme colours and works out which status actions the signed-in user
 * may take. The actions depend on whether that user created or may manage the issue, whether they
 * hold an assigned task, and whether the project allows closing. ToIssueModel and ToIssueAction
 * both read the current account from the MvvmCross IoC container, so an account service must be
 * registered before either is called.
 */
#region Using Directives

using MvvmCross;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.Style;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database.Entities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

#endregion

namespace LannoDor.Core.Extensions
{
    public static class IssueExtensions
    {
        /// <summary>
        /// A light copy holding only what document lists need to mark documents with issues.
        /// </summary>
        public static Issue ForVm(this Issue issue) => new Issue { Id = issue.Id, ProjectId = issue.ProjectId, DocumentId = issue.DocumentId, Status = issue.Status };

        /// <summary>
        /// Builds the full view model from the issue and lookups the caller has already resolved.
        /// Tasks are mapped against the same users list, comments and files are wrapped in
        /// ObservableList, and ProjectUsers and CustomFields are copied to arrays. customFields is
        /// dereferenced with a null-forgiving operator, so callers must pass a non-null list.
        /// </summary>
        public static IssueModel ToIssueModel(this Issue issue,
            Project project,
            IList<User> users,
            IssueCategory category,
            IssueType? issueType,
            IssueLocation? issueLocation,
            IssuePriority issuePriority,
            IList<IssueCustomField>? customFields,
            Document? document = null)
        {
            var tasks = issue.Tasks.Safe().Select(t => t.ToTaskModel(users)).ToList();
            var comments = issue.Comments.Safe().ToArray();
            var photos = issue.Photos.Safe().ToList();
            var issueFiles = issue.Files.Safe().ToArray();
            var fieldValueRelations = issue.FieldValueRelations.Safe().ToList();

            // The raw creator id goes to FirstOrFormerUser as its second argument, so a creator
            // who is missing from users is still handed to that helper.
            var createdBy = users.FirstOrFormerUser(i => i.UserId == issue.CreatedBy, issue.CreatedBy);

            // Resolves the signed-in account on every call, through the IAccountService interface.
            var userId = Mvx.IoCProvider!.Resolve<IAccountService>().Account.Id;
            // If the current account is not among the project users, userProfile stays null and
            // CanLoggedUserManageIssueAsOwner is false.
            var userProfile = users.FirstOrDefault(u => u.UserId == userId);

            return new IssueModel
            {
                Id = issue.Id,
                Project = project,
                Document = document,
                CreatedBy = createdBy,
                IssueType = issueType,
                IssueLocation = issueLocation,
                Category = category,
                FieldValueRelations = fieldValueRelations,
                Description = issue.Description,
                Status = issue.Status,
                DueDate = issue.DueDate,
                CostImpact = issue.CostImpact,
                IssuePriority = issuePriority,
                ScheduleImpact = issue.ScheduleImpact,
                LastModified = issue.LastModified,
                IsActive = issue.IsActive,
                Tasks = tasks,
                Comments = new ObservableList<IssueComment>(comments),
                Photos = photos,
                Files = new ObservableList<IssueFile>(issueFiles),
                HistoryJson = issue.HistoryString,
                ProjectUsers = users.ToArray(),
                CustomFields = customFields!.ToArray(),
                Number = issue.Number,
                Flag = issue.Flag,
                CanLoggedUserManageIssueAsOwner = userProfile is not null && userProfile.ProjectRole.CanEditOtherIssues(),
                CreatedOn = issue.CreatedOn
            };
        }

        /// <summary>
        /// Reverse mapping for saving. A null model returns null. Category, CreatedBy and Project
        /// are dereferenced without checks, so they must be set.
        /// </summary>
        public static Issue? ToIssue(this IssueModel model)
        {
            if (model == null)
            {
                return null;
            }

            // DocumentId takes the document's InitialRevisionId rather than its own id. History is
            // always sent empty, and only the ids of category, type, location and priority are
            // kept.
            return new Issue
            {
                Id = model.Id,
                CategoryId = model.Category.Id,
                CostImpact = model.CostImpact,
                CreatedBy = model.CreatedBy.UserId,
                Description = model.Description,
                DocumentId = model.Document?.InitialRevisionId,
                DueDate = model.DueDate,
                TypeId = model.IssueType?.Id,
                LocationId = model.IssueLocation?.Id,
                ProjectId = model.Project.Id,
                ScheduleImpact = model.ScheduleImpact,
                Status = model.Status,
                FieldValueRelations = model.FieldValueRelations.Safe().ToArray(),
                Tasks = model.Tasks.Safe().Select(t => t.ToTask()).ToArray(),
                Comments = model.Comments.Safe().ToArray(),
                Photos = model.Photos.Safe().ToArray(),
                Files = model.Files.Safe().ToArray(),
                History = Array.Empty<IssueHistory>(),
                Number = model.Number,
                PriorityId = model.IssuePriority?.Id,
                Flag = model.Flag,
                CreatedOn = model.CreatedOn,
                IsActive = model.IsActive
            };
        }

        /// <summary>
        /// Convenience overload that uses the issue's own Photos for the history model.
        /// </summary>
        public static IssueHistoryModel ToHistoryModel(this IssueHistory history, Issue issue, Project project,
            IList<User> users, IList<IssueCustomField> customFields)
        {
            return ToHistoryModel(history, issue.Photos, project, users, customFields);
        }

        /// <summary>
        /// ByUser is resolved like the issue creator, and CustomField is filled only for entries
        /// that concern a custom field.
        /// </summary>
        public static IssueHistoryModel ToHistoryModel(this IssueHistory history, Photo[] photos, Project project, IList<User> users,
            IList<IssueCustomField> customFields)
        {
            return new IssueHistoryModel
            {
                Id = history.Id,
                Project = project,
                ByUser = users.FirstOrFormerUser(i => i.UserId == history.ByUserId, history.ByUserId),
                Date = history.Date,
                Photos = photos,
                NewValue = history.NewValue,
                OldValue = history.OldValue,
                ResourceId = history.ResourceId,
                ResourceType = history.ResourceType,
                Event = history.Event,
                CustomField = GetCustomField(history, customFields),
            };
        }

        /// <summary>
        /// Returns null unless the entry's resource type is CustomField. Otherwise it returns the
        /// first field whose Id equals ResourceId, or null when none matches.
        /// </summary>
        private static IssueCustomField? GetCustomField(this IssueHistory history, IList<IssueCustomField> customFields)
        {
            if (history.ResourceType != IssueHistoryResourceType.CustomField)
            {
                return null;
            }

            return customFields.FirstOrDefault(f => f.Id == history.ResourceId);
        }

        /// <summary>
        /// Any status without its own case gets the open-state colour.
        /// </summary>
        public static Color ToColor(this IssueStatus status)
        {
            switch (status)
            {
                case IssueStatus.Open:
                    return Theme.Colors.IssueStateOpen;
                case IssueStatus.Closed:
                    return Theme.Colors.IssueStateClosed;
                case IssueStatus.InProgress:
                    return Theme.Colors.IssueStateInProgress;
                case IssueStatus.InValidation:
                    return Theme.Colors.IssueStateInValidation;
                default:
                    return Theme.Colors.IssueStateOpen;
            }
        }

        /// <summary>
        /// Chooses the status actions for the current user. isOwner holds when the user created the
        /// issue or the model grants owner rights. Only the first task assigned to the user is
        /// considered. Example: a creator holding an InProgress task on a project that can close
        /// issues gets (Complete|SendBack) without SendBack, plus ForceComplete, which is
        /// Complete|ForceComplete.
        /// </summary>
        public static IssueStatusAction ToIssueAction(this IssueModel issue)
        {
            // The account is resolved here as the concrete AccountService type, unlike
            // ToIssueModel, so that type itself must be resolvable from the container.
            var userId = Mvx.IoCProvider!.Resolve<AccountService>().Account.Id;
            var isOwner = issue.CreatedBy?.UserId == userId || issue.CanLoggedUserManageIssueAsOwner;
            var canCloseIssue = issue.Project.CanCloseIssue;
            // Tasks with no assignee never match, because the null-conditional comparison is
            // false.
            var assigneeTask = issue.Tasks.FirstOrDefault(t => t.Assignee?.UserId == userId);
            var isAssignee = assigneeTask != null;

            // The combined role is checked first; otherwise an owner who is also an assignee would
            // get only one role's actions.
            if (isAssignee && isOwner)
            {
                return ToAssigneeAndOwnerAction(issue, assigneeTask!, canCloseIssue);
            }
            else if (isAssignee)
            {
                return ToAssigneeAction(assigneeTask!);
            }
            else if (isOwner)
            {
                return ToOwnerAction(issue, canCloseIssue);
            }

            // A user who is neither owner nor assignee gets no actions.
            return IssueStatusAction.None;
        }

        /// <summary>
        /// Branches on the issue status, not the task status. Open gives Assign, InValidation gives
        /// Accept, and each becomes its "AndClose" variant when closing is allowed. Closed defers
        /// to the owner rule, which yields Reopen.
        /// </summary>
        private static IssueStatusAction ToAssigneeAndOwnerAction(this IssueModel issue,
            IssueTaskModel assigneeTask,
            bool canCloseIssue)
        {
            switch (issue.Status)
            {
                case IssueStatus.Open:
                    return canCloseIssue ? IssueStatusAction.AssignAndClose : IssueStatusAction.Assign;
                case IssueStatus.InProgress:
                    // The flags are combined bitwise: SendBack is removed from the assignee's
                    // actions, because an owner does not send a task back to themselves, and
                    // ForceComplete is added only when closing is allowed.
                    return canCloseIssue
                        ? (ToAssigneeAction(assigneeTask) & ~IssueStatusAction.SendBack) | IssueStatusAction.ForceComplete
                        : (ToAssigneeAction(assigneeTask) & ~IssueStatusAction.SendBack);
                case IssueStatus.InValidation:
                    return canCloseIssue ? IssueStatusAction.AcceptAndClose : IssueStatusAction.Accept;
                case IssueStatus.Closed:
                    return issue.ToOwnerAction(canCloseIssue);
                default:
                    return IssueStatusAction.None;
            }
        }

        /// <summary>
        /// Uses the task's own status. Open allows Accept or SendBack, InProgress allows Complete
        /// or SendBack, InValidation allows Retract, and any other status gives None.
        /// </summary>
        private static IssueStatusAction ToAssigneeAction(this IssueTaskModel issueTask)
        {
            switch (issueTask.Status)
            {
                case IssueStatus.Open:
                    return IssueStatusAction.Accept | IssueStatusAction.SendBack;
                case IssueStatus.InProgress:
                    return IssueStatusAction.Complete | IssueStatusAction.SendBack;
                case IssueStatus.InValidation:
                    return IssueStatusAction.Retract;
                default:
                    return IssueStatusAction.None;
            }
        }

        /// <summary>
        /// Open and InProgress issues give ForceComplete only when closing is allowed. InValidation
        /// always allows Reject, plus ForceClose when closing is allowed. Closed gives Reopen
        /// whether or not closing is allowed.
        /// </summary>
        private static IssueStatusAction ToOwnerAction(this IssueModel issue, bool canCloseIssue)
        {
            switch (issue.Status)
            {
                case IssueStatus.Open:
                case IssueStatus.InProgress:
                    return canCloseIssue ? IssueStatusAction.ForceComplete : IssueStatusAction.None;
                case IssueStatus.InValidation:
                    return canCloseIssue ? IssueStatusAction.Reject | IssueStatusAction.ForceClose : IssueStatusAction.Reject;
                case IssueStatus.Closed:
                    return IssueStatusAction.Reopen;
                default:
                    return IssueStatusAction.None;
            }
        }

        /// <summary>
        /// True when any history entry is a CreateIssue event or an UpdateDue event. It is also
        /// true for an UpdateDescriptionDoc or UpdateCost event made by someone other than the
        /// creator, judged by comparing ByUser.Id with CreatedBy.Id.
        /// </summary>
        private static bool HasChangesByAssignee(this IssueModel issue)
        {
            return issue.History.Any(h => !(h.Event != IssueHistoryEvent.CreateIssue &&
                                            (h.Event != IssueHistoryEvent.UpdateDescriptionDoc ||
                                             h.ByUser.Id == issue.CreatedBy.Id) &&
                                            (h.Event != IssueHistoryEvent.UpdateCost || h.ByUser.Id == issue.CreatedBy.Id)) ||
                                         h.Event == IssueHistoryEvent.UpdateDue);
        }

        /// <summary>
        /// A null AssigneeId gives a null Assignee. Otherwise the id is looked up in users with
        /// FirstOrFormerUser, which also receives the id.
        /// </summary>
        public static IssueTaskModel ToTaskModel(this IssueTask task, IList<User> users)
        {
            return new IssueTaskModel
            {
                Id = task.Id,
                Description = task.Description,
                Assignee = task.AssigneeId is not null
                    ? users.FirstOrFormerUser(i => i.UserId == task.AssigneeId.Value, task.AssigneeId.Value)
                    : null,
                Status = task.Status
            };
        }

        /// <summary>
        /// A null model returns null. Only the assignee's UserId is kept, as AssigneeId.
        /// </summary>
        public static IssueTask? ToTask(this IssueTaskModel model)
        {
            if (model == null)
            {
                return null;
            }

            return new IssueTask
            {
                Id = model.Id,
                Description = model.Description,
                AssigneeId = model.Assignee?.UserId,
                Status = model.Status
            };
        }
    }
}
