/*
 * Wraps a workflow entity for list display, building a padded number label and looking up the
 * current status's name and colours, and tracks selection with change notification.
 */
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Workflow;
using System;
using System.Linq;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class WorkflowItemViewModel : MvxNotifyPropertyChanged
    {
        private readonly Client.Entities.Workflow.Workflow _workflow;
        private bool _isSelected;

        public WorkflowItemViewModel(Client.Entities.Workflow.Workflow workflow)
        {
            _workflow = workflow;
        }

        public Guid Id => _workflow.Id;
        /// <summary>
        /// The number is padded to four digits, e.g. prefix "ABC" and number 7 give "ABC-0007"; a
        /// missing workflow type gives "Item-0007".
        /// </summary>
        public string NumberDisplay => $"{_workflow.WorkflowType?.Prefix ?? "Item"}-{_workflow.Number:D4}";
        public string Reference => _workflow.Reference;
        public string Name => _workflow.Name;
        public string Description => _workflow.Description;
        /// <summary>
        /// All three status properties find the status whose Id matches ProjectWorkflowStatusId. If
        /// Statuses is null or nothing matches, they fall back to "Unknown" or gray "#808080".
        /// </summary>
        public string StatusName => _workflow.Statuses?.FirstOrDefault(s =>
                s.Id == _workflow.ProjectWorkflowStatusId)?.Name ?? "Unknown";
        public string StatusColor => _workflow.Statuses?.FirstOrDefault(s =>
                s.Id == _workflow.ProjectWorkflowStatusId)?.Color ?? "#808080";
        public string StatusBorderColor =>  _workflow.Statuses?.FirstOrDefault(s =>
                s.Id == _workflow.ProjectWorkflowStatusId)?.BorderColor ?? "#808080";

        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty raises PropertyChanged only when the value actually changes.
            set => SetProperty(ref _isSelected, value);
        }
    }
}
