/*
 * Navigation parameters for the issue list modal: an optional custom field id, a value, a mode, an
 * editing flag and a status.
 */
using System;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Modals;

namespace Models.Navigation
{
    public class EditIssueListModalNavModel
    {
        public Guid? CustomFieldId { get; set; }
        public string Value { get; set; }
        public IssueListModalMode Mode { get; set; }
        public bool IsEditing { get; set; }
        /// <summary>
        /// This defaults to -1 cast to IssueStatus rather than default(IssueStatus), so a status
        /// that was never set differs from the enum's zero value.
        /// </summary>
        public IssueStatus Status { get; set; } = (IssueStatus)(-1);
    }
}
