/*
 * Wraps a workflow status type as a selectable item with a localized name, and publishes selection
 * changes tagged with the item itself.
 */
using System;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client.Entities.Workflow;
using MvvmCross.Localization;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class SelectableStatusTypeViewModel : SelectableItemViewModel
    {
        public ProjectWorkflowStatusType StatusType { get; }
        public string Name { get; }
        
        public SelectableStatusTypeViewModel(ProjectWorkflowStatusType statusType, bool selected, IMvxLanguageBinder languageBinder)
        {
            StatusType = statusType;
            
            Type type = statusType.GetType();
            string? statusTypeName = Enum.GetName(type, statusType);
            // The key is "ProjectWorkflowStatusType_" plus the member name, or just that prefix
            // for an undefined value.
            Name = languageBinder.GetText(type.Name + "_" + statusTypeName);
            Selected = selected;
        }

        public IObservable<SelectableStatusTypeViewModel> StatusTypeSelectedChanged()
        {
            // Emits this instance on each selection change so subscribers know which status
            // changed.
            return SelectedChanged().Select(_ => this);
        }
    }
}
