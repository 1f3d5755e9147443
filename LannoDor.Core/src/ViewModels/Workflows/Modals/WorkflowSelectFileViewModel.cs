/*
 * Modal that lists and manages the files attached to one workflow. Prepare stores the ids, and
 * Initialize, which needs them, loads the workflow and fills Files newest first. SaveFiles saves
 * each picked file as an attachment, registers all of them with the workflow in one service call
 * and puts them at the top. DeleteFiles removes the selected items from the list before telling
 * the service. Closing hands the current Files list back to the caller.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Shared;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Files;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Core.ViewModelsContext;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Workflows.Modals;

public class WorkflowSelectFileViewModel : SelectFileViewModel<WorkflowFile, WorkflowSelectFileViewModel.Params, IList<BaseSelectableFileViewModel<WorkflowFile>>>
{
    private Guid _projectId;
    private Guid _workflowId;
	private Workflow _workflow;	

	private readonly IContextManager _contextManager;
	private readonly IWorkflowService _workflowService;
    private readonly IAttachmentService _attachmentService;

	public WorkflowSelectFileViewModel(IFileManager fileManager, IContextManager contextManager, IWorkflowService workflowService, 
		ILannoDorFileDownloadCache downloadCache, IAttachmentService attachmentService) : base(fileManager, downloadCache, attachmentService)
	{
		_contextManager = contextManager; 
		_workflowService = workflowService;
        _attachmentService = attachmentService;
	}

	public override void Prepare(Params parameter)
	{
		base.Prepare();
		
		_projectId = parameter.ProjectId;
        _workflowId = parameter.WorkflowId;
	}
	
	public override async Task Initialize()
	{
		await base.Initialize();
		
		// Depends on Prepare having set _workflowId.
		_workflow = _contextManager.Workflows.Get(_workflowId).ToWorkflow();

		var files = _workflow.Files
			.OrderByDescending(f => f.DateCreated)
			.Select(f => new WorkflowSelectableFileViewModel(f, DownloadCommand, OpenWithCommand));
		Files.ReplaceAll(files);
	}

	protected override async Task SaveFiles(SelectFileResult[] files)
    {
		var workflowFiles = new List<WorkflowFile>();
        foreach (var file in files)
        {
			// Each picked file gets a fresh id, and that id is also the key of the saved
			// attachment.
			var workflowFile = new WorkflowFile()
			{
				Id = Guid.NewGuid(),
				WorkflowId = _workflowId,
				Filename = file.Filename,
				Size = file.Size,
				UserCreatedId = CurrentAccount.Id,
        		DateCreated = DateTimeOffset.Now,
			};
            
			// Attachments are saved one at a time; if one fails, the later ones are not saved and
			// AttachFiles is never called, while earlier uploads remain.
			await _attachmentService.SaveAttachment(workflowFile.Id, _projectId, file);
            
			workflowFiles.Add(workflowFile);
        }

		await _workflowService.AttachFiles(_projectId, _workflowId, workflowFiles.ToArray());

		// New files go to the top, in pick order, matching the newest-first ordering.
		Files.InsertRange(0, workflowFiles.Select(f => new WorkflowSelectableFileViewModel(f, DownloadCommand, OpenWithCommand)));
	}

	protected override async Task DeleteFiles()
	{
		var files = Files.Where(f => f.Selected).ToArray();
		if (files.None()) return;

		// The list is updated before the service call, so a failing delete still leaves the items
		// hidden.
		Files.RemoveRange(files);
		SetSelectMode(false);

		var filesToDelete = files.Select(f =>
		{
			// The service receives copies marked deleted, built from the selected view models.
			var file = f.ToFile();
			file.IsDeleted = true;
			return file;
		}).ToArray();

		await _workflowService.DeleteFiles(filesToDelete);
	}

	protected override Guid ProjectId => _projectId;

	/// <summary>
	/// A new command is built on each read, and it closes with the current Files.
	/// </summary>
	public override ICommand CloseCommand => new MvxAsyncCommand(() => CloseModal(Files));

    public class Params
    {
        public Guid WorkflowId { get; set; }
        public Guid ProjectId { get; set; }
    }
}
