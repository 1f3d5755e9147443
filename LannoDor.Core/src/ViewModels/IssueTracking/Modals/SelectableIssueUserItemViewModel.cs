/*
 * Adds the related task, issue and current-user flag to a selectable user.
 */
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals;

/// <summary>
/// The base always receives false as its third argument; isCurrentUser is kept only in
/// IsCurrentUser.
/// </summary>
public class SelectableIssueUserItemViewModel(User user, bool selected = false, bool? isCurrentUser = false) : SelectableUserItemViewModel(user, selected, false)
{
    public IssueTaskModel? Task { get; set; }
    public IssueModel? Issue { get; set; }
    public bool? IsCurrentUser { get; set; } = isCurrentUser;
}
