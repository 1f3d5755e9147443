/*
 * Wraps a workflow type as a selectable item with a display name and an icon name, and publishes
 * selection changes tagged with the item itself.
 */
using System;
using System.Reactive.Linq;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class SelectableWorkflowTypeViewModel : SelectableItemViewModel
    {
        public Guid Id { get; }
        public string Name { get; }
        public string IconName { get; }
        
        public SelectableWorkflowTypeViewModel(
            Client.Entities.Workflow.WorkflowType workflowType, bool selected)
        {
            Id = workflowType.Id;
            Name = workflowType.NameSingular;
            // Read-only types get a per-type icon, e.g. "Site Visit" gives
            // "icon_workflow_site_visit"; all other types share "icon_workflow".
            IconName = workflowType.IsReadOnly ? "icon_workflow_" + workflowType.NameSingular.Replace(" ", "_").ToLower() : "icon_workflow";
            Selected = selected;
        }

        public IObservable<SelectableWorkflowTypeViewModel> TypeSelectedChanged()
        {
            // Emits this instance on each selection change.
            return SelectedChanged().Select(_ => this);
        }
    }
}
