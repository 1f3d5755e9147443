/*
 * Splits a list of workflow view models into titled groups by status type, workflow status,
 * priority or creator, or into one untitled group. Each group's items are sorted by Order, and its
 * count comes from the unfiltered originals. When originals is null, every count is null.
 */
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.Workflows;

public static class WorkflowGrouping
{
    public static List<GroupedWorkflowsViewModel> Group(
        IEnumerable<WorkflowViewModel> workflows,
        IEnumerable<WorkflowViewModel> originalWorkflows,
        WorkflowGroupBy groupBy,
        Func<string, string> localize)
    {
        // A null workflows list becomes empty, but originals stays null so that counts stay unset
        // rather than zero.
        var items = workflows?.ToArray() ?? Array.Empty<WorkflowViewModel>();
        var originals = originalWorkflows?.ToArray();

        switch (groupBy)
        {
            case WorkflowGroupBy.Status:
                // Grouping is on the nullable type, so workflows without a status share one group
                // with a null title, and it sorts first.
                return items.GroupBy(w => w.SelectedWorkflowStatus?.Type)
                    .OrderBy(g => g.Key)
                    .Select(g =>
                        new GroupedWorkflowsViewModel(
                           g.Key.HasValue ? localize($"ProjectWorkflowStatusType_{g.Key.Value}") : null,
                           Order(g).ToList(),
                           originals?.Count(o => o.SelectedWorkflowStatus?.Type == g.Key)))
                    .ToList();

            case WorkflowGroupBy.WorkflowStatus:
                // Status names are localized only when the group's first workflow has a read-only
                // type. For example, "In Progress" becomes the key "workflow_status_in_progress".
                // Other names are shown as stored.
                return items.GroupBy(w => w.SelectedWorkflowStatus)
                    .OrderBy(g => g.Key?.Order)
                    .Select(g =>
                        new GroupedWorkflowsViewModel(
                           g.Key != null && g.First().WorkflowType?.IsReadOnly == true ? localize("workflow_status_" + g.Key.Name.ToLowerInvariant().Replace(" ", "_")) : g.Key?.Name,
                           Order(g).ToList(),
                           originals?.Count(o => o.SelectedWorkflowStatus == g.Key)))
                    .ToList();

            case WorkflowGroupBy.Priority:
                return items.GroupBy(w => w.SelectedWorkflowPriority)
                    .OrderBy(g => g.Key?.Order)
                    .Select(g =>
                        new GroupedWorkflowsViewModel(
                            g.Key != null && g.First().WorkflowType?.IsReadOnly == true ? localize("workflow_priority_" + g.Key.Name.ToLowerInvariant().Replace(" ", "_")) : g.Key?.Name,
                            Order(g).ToList(),
                            originals?.Count(o => o.SelectedWorkflowPriority == g.Key)))
                    .ToList();

            case WorkflowGroupBy.CreatedBy:
                {
                    // The user list comes from the first item only. Empty input yields no groups,
                    // so its null never matters.
                    var users = items.FirstOrDefault()?.ProjectUsers;
                    return items.GroupBy(w => w.CreatedBy?.Id)
                        .Select(g =>
                            new GroupedWorkflowsViewModel(
                                users?.FirstOrDefault(u => u.UserId == g.Key)?.FullName,
                                Order(g).ToList(),
                                originals?.Count(o => o.CreatedBy?.Id == g.Key)))
                        .OrderBy(g => g.Title)
                        .ToList();
                }

            default:
                return new List<GroupedWorkflowsViewModel>
            {
                new GroupedWorkflowsViewModel(
                    null,
                    Order(items).ToList(),
                    originals?.Length)
            };
        }
    }

    /// <summary>
    /// Ties in Number are broken by status Order.
    /// </summary>
    public static IOrderedEnumerable<WorkflowViewModel> Order(IEnumerable<WorkflowViewModel> items) => items.OrderBy(w => w.Number)
        .ThenBy(w => w.SelectedWorkflowStatus?.Order);
}
