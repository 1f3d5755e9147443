/*
 * Holds one issue task's id, description, assigned user and status, with no behavior of its own.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Database.Entities;

namespace LannoDor.Core.ViewModels.IssueTracking;

public class IssueTaskModel
{
    public Guid Id { get; set; }

    public string Description { get; set; }

    public User Assignee { get; set; }

    public IssueStatus Status { get; set; }
}
