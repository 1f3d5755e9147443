/*
 * Lets the user view or change who is assigned to one or more issues, where each assignment is an
 * issue task with an assignee. Prepare picks the issues, and Initialize loads the project's users,
 * decides whether editing is allowed and gives each user a selection state. The full list lives in
 * _allUsers, while Users holds what the search text and the assignees-only filter let through.
 * ItemSelected toggles states, and OkCommand rebuilds every issue's task list from those states
 * through IssueTrackingService, then closes and publishes IssueAssigneesUpdatedMessage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Comparers;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Messages;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

public class IssueSelectAssigneeViewModel : BaseIssueTrackingViewModel, IMvxViewModel<IEnumerable<Guid>>
{
    private ObservableList<SelectableIssueUserItemViewModel> _users = new();
    
    public string Title => Localize(CanEditAssignee
        ? "issues_select_assignees"
        : "issues_view_assignees");

    private List<IssueModel> _issues;
    private bool _canEditAssignee;
    private bool _showOnlyAssignees;

    public bool CanEditAssignee
    {
        get => _canEditAssignee;
        private set
        {
            if (SetProperty(ref _canEditAssignee, value))
            {
                RaisePropertyChanged(nameof(Title));
            }
        }
    }
    public bool ShowOnlyAssignees
    {
        get => _showOnlyAssignees;
        set
        {
            if (SetProperty(ref _showOnlyAssignees, value))
            {
                RefreshItems();
            }
        }
    }

    /// <summary>
    /// A null parameter means only the current issue; otherwise the ids are matched against
    /// IssueTrackingService.Issues, and ids with no match are dropped.
    /// </summary>
    public void Prepare(IEnumerable<Guid> parameter)
    {
        if (parameter != null)
        {
            var issueIds = parameter.ToList();
            _issues = IssueTrackingService.Issues
                .Where(i => issueIds.Contains(i.IssueDetails.Id))
                .Select(i => i.IssueDetails)
                .ToList();
        }
        else
        {
            _issues = new List<IssueModel> { IssueTrackingService.CurrentIssue };
        }
    }
    
    public override async Task Initialize()
    {
        await base.Initialize();
        // Covers the case where Prepare was never called.
        _issues ??= new List<IssueModel>{IssueTrackingService.CurrentIssue};
        
        var projectId = IssueTrackingService.CurrentProjectId;
        var usersInProject = await ProjectService.GetUsers(projectId, false, _issues
            .Any(i => i.Tasks.Any(t => t.Status == IssueStatus.Progress)), false);
        
        // Returning here leaves _allUsers null and CanEditAssignee false, so OkCommand saves
        // nothing.
        if (usersInProject.None())
        {
            return;
        }
        
        var projectRole = await ProjectService.GetProjectRole(projectId);

        // Editing needs the right to edit other issues or ownership of every issue, and every
        // issue must be Draft, Open or Assigned.
        CanEditAssignee = (projectRole.CanEditOtherIssues() || _issues.All(i => i.IsOwner)) &&
                          _issues.All(i => (i.Status is (IssueStatus.Draft or IssueStatus.Open)) ||
                                           i.Status == IssueStatus.Assigned);
        // The setter runs RefreshItems, but _allUsers is not yet set here, so the list is filled
        // below.
        ShowOnlyAssignees = !CanEditAssignee;

        // Keep only users who can be assigned to an issue or are already assigned
        usersInProject = usersInProject.Where(u => CanBeAssignedToAnyIssue(u) || IsAssigned(u, _issues));
        
        var viewModels = usersInProject
            .OrderBy(x => x.FullName)
            .Select(x => new SelectableIssueUserItemViewModel(x)
            {
                SelectionState = _issues.Count(i => i.Tasks.Any(t => t.Assignee?.UserId == x.UserId)) switch
                {
                    0 => ThreeState.One,
                    var c when c == _issues.Count => ThreeState.Three,
                    _ => ThreeState.Two,
                },
                Issue = _issues.Count == 1 ? _issues.First() : null,
                Task = _issues.Count == 1 ? _issues.First().Tasks.FirstOrDefault(t => t.Assignee?.UserId == x.UserId) : null,
            })
            .ToArray();
            
        
        // Users gets the filtered view while _allUsers keeps every item, so hidden users keep
        // their state for saving.
        Users.AddRange(viewModels.Where(IsUserShownInList));
        _allUsers = viewModels;
    }

    private bool IsAssigned(User user, List<IssueModel> issues)
    {
        return issues.Any(i => i.Tasks.Any(t => t.Assignee?.UserId == user.UserId));
    }

    private bool IsUserShownInList(SelectableIssueUserItemViewModel user) =>
        !ShowOnlyAssignees || user.SelectionState != ThreeState.One;

    private bool CanBeAssignedToAnyIssue(User user)
    {
        return _issues.Any(i => CanBeAssignedToIssue(i, user));
    }

    private bool CanBeAssignedToIssue(IssueModel issue, User user)
    {
        // If the creator ranks below ProjectManager, only the creator can be assigned. Otherwise
        // any user with role Editor or higher can be.
        return issue.CreatedBy.ProjectRole < ProjectRole.ProjectManager ? user.UserId == issue.CreatedBy.UserId : user.ProjectRole >= ProjectRole.Editor;
    }

    private void RefreshItems()
    {
        // Both filters are applied again to the full list each time, so the search text and
        // ShowOnlyAssignees combine.
        var all = (_allUsers?.Where(IsUserShownInList)).Safe();
        var itemsToUse = string.IsNullOrEmpty(_searchQuery)
            ? all
            : all.Where(s =>
                    s.FirstName.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.LastName.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.Email.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0);

        Users.ReplaceAll(itemsToUse);
    }

    public ObservableList<SelectableIssueUserItemViewModel> Users
    {
        get => _users;
        set
        {
            SetProperty(ref _users, value);
        }
    }


    private string _searchQuery;

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                RefreshItems();
            }
        }
    }
    
    private IEnumerable<SelectableIssueUserItemViewModel> _allUsers;

    private ICommand _itemSelected;

    public ICommand ItemSelected =>
        _itemSelected ??= new MvxCommand<SelectableIssueUserItemViewModel>(
            item => item.SelectionState = item.SelectionState switch
            {
                ThreeState.Three => ThreeState.One,
                _ => ThreeState.Three
            },
            item => CanEditAssignee);

    private IMvxCommand _okCommand;

    public IMvxCommand OkCommand => _okCommand ??= new MvxAsyncCommand(async () =>
    {
        var success = false;
        using (this.Progress(true, true))
        {
            success = await SaveChanges();
        }

        if (success)
        {
            await NavigationService.Close(this);
            _messenger.Publish(new IssuesAssigneesUpdatedMessage(this));
        }
        else
        {
            await AsyncAlert.ShowSystem(Localize("error"), Localize("generic_error_message"), Localize("ok"));
        }
    });

    private async Task<bool> SaveChanges()
    {
        var result = true;
        // Without a loaded user list nothing was chosen, so the tasks are left as they are.
        if (_allUsers == null)
        {
            return result;
        }

        foreach (var issue in _issues)
        {
            // Using &= instead of stopping early means every issue is still saved after a failure,
            // and the result is false if any save failed.
            result &= await SaveChangesToIssue(issue);
        }

        return result;
    }

    private Task<bool> SaveChangesToIssue(IssueModel issue)
    {
        // Users in state Two count as selected, so they keep the tasks they already have. New
        // tasks come only from state Three, further down.
        var selectedUsers = _allUsers.Where(u => u.SelectionState != ThreeState.One).ToArray();
        var toKeepAssigneeIds = selectedUsers.Select(a => a.Id);
        
        // Only tasks whose assignee is still selected are kept, and duplicates of the same task Id
        // are removed before conversion.
        var existing = issue.Tasks
            .Safe()
            .Where(t => t.Assignee != null && toKeepAssigneeIds.Contains(t.Assignee.UserId)) // Keep only existing tasks where user is still selected
            .Distinct(new GenericEqualityComparer<IssueTaskModel>(t => t.Id))
            .Select(t => t.ToTask())
            .ToArray();
        
        var existingAssigneeIds = existing.Where(t => t.AssigneeId.HasValue).Select(t => t.AssigneeId.Value).ToArray();
        
        // A user in state Three gets a new task only on issues where they have none yet and can be
        // assigned. For example, a user who holds a task on issue A but not on issue B gets one
        // new task on B.
        var newAssigness = _allUsers
            .Where(u => u.SelectionState == ThreeState.Three)
            .Where(u => !existingAssigneeIds.Contains(u.Id) && CanBeAssignedToIssue(issue, u.User))
            .Select(u => new IssueTask
            {
                Id = Guid.NewGuid(),
                AssigneeId = u.Id
            })
            .ToArray();
        
        var desiredTasks = existing.Concat(newAssigness).ToArray();

        // The issue's task list becomes exactly desiredTasks, so tasks of deselected users are
        // left out.
        return IssueTrackingService.UpdateIssueTasks(issue, desiredTasks);
    }
}
