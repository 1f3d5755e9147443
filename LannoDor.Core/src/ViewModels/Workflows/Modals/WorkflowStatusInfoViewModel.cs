/*
 * Modal showing a single workflow's status details. Prepare reads the "id" navigation value
 * through SafeToGuid, and Initialize, which must come after it, fetches the matching workflow view
 * model from the context manager into Workflow.
 */
using System;
using System.Threading.Tasks;
using Models.Navigation;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.Workflows.Modals;

public class WorkflowStatusInfoViewModel : BaseViewModel
{
    private readonly IContextManager _contextManager;
    private Guid _workflowId;
    
    public WorkflowViewModel Workflow { get; set; }

    public WorkflowStatusInfoViewModel(IContextManager contextManager)
    {
        _contextManager = contextManager;
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        base.Prepare(parameter);

        _workflowId = parameter.Get<Guid>("id", p => p.SafeToGuid());
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        
        Workflow = _contextManager.Workflows.Get(_workflowId);
    }
}
