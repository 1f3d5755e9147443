/*
 * Loads a project's workflows into view models and adds new ones as the workflow service reports
 * them. Load first fetches the users, the disciplines and the project record, because every view
 * model is built from them. These values stay in fields for workflows that arrive later. Only
 * additions are observed, and ResetContext drops that subscription and disposes the held view
 * models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Workflows.Entities;
using LannoDor.Database.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModelsContext
{
	public class WorkflowState : ProjectState<WorkflowViewModel>
	{
		private readonly SerialDisposable _addedSubscriptions = new();
		private readonly IWorkflowService _workflowService;
		private readonly IFeatureService _featureService;
		private readonly IAccountService _accountService;
		private readonly ILoggerFactory _loggerFactory;
		private readonly IAsyncAlert _asyncAlert;
		private readonly IProjectService _projectService;
		private Project _project;
		private Discipline[] _disciplines;
		private Guid _projectId;
		private User[] _projectUsers;

		public WorkflowState(IWorkflowService workflowService,
			IAccountService accountService,
			IProjectService projectService,
			IFeatureService featureService,
			IAsyncAlert asyncAlert,
			ILoggerFactory loggerFactory)
		{
			_workflowService = workflowService;
			_accountService = accountService;
			_projectService = projectService;
			_featureService = featureService;
			_loggerFactory = loggerFactory;
			_asyncAlert = asyncAlert;
		}

		public override async Task Load(Guid projectId)
		{
			// This is set first because LoadUsers and LoadDisciplines read _projectId rather than
			// taking it as an argument.
			_projectId = projectId;
			_projectUsers = await LoadUsers();
			_disciplines = await LoadDisciplines();
			// The fetches run one after another, and each is awaited before the next starts.
			_project = await _projectService.GetSimpleProject(projectId);

			// Workflows flagged as deleted are skipped, so they never enter the store.
			var apiViewModels = (await _workflowService.GetWorkflows(projectId))
				.Safe()
				.Where(workflow => !workflow.IsDeleted)
				.Select(workflow => CreateWorkflowViewModel(workflow, _accountService.Account.Id, _projectUsers))
				.ToArray();

			ReplaceAll(apiViewModels);
			
			// Replacing the SerialDisposable's value disposes the previous subscription, so
			// calling Load again keeps one handler.
			_addedSubscriptions.Disposable = _workflowService.ObserveWorkflowAdded()
				.Subscribe(OnAddWorkflow);
		}

		public override void ResetContext()
		{
			_addedSubscriptions.Disposable = null;
			_projectId = Guid.Empty;
			_projectUsers = null;

			// The snapshot is taken before the base clears the dictionary, so each view model can
			// be disposed after removal.
			var workflowVMs = List();
			base.ResetContext();

			foreach (var vm in workflowVMs)
				vm.Dispose();
		}

		private void OnAddWorkflow(Workflow workflow)
		{
			// Workflows for any project other than the loaded one are ignored, and the new view
			// model reuses the users captured at Load.
			if (workflow.ProjectId != _projectId)
				return;

			AddOrUpdate(CreateWorkflowViewModel(workflow, _accountService.Account.Id, _projectUsers));
		}

		private async Task<User[]> LoadUsers()
		{
			return (await _projectService.GetUsers(_projectId, false, true, false)).ToArray();
		}

		private async Task<Discipline[]> LoadDisciplines()
		{
			return (await _projectService.GetDisciplines(_projectId)).ToArray();
		}

		private WorkflowViewModel CreateWorkflowViewModel(Workflow workflow, Guid userId, User[] users)
		{
			return new WorkflowViewModel(workflow, userId, users, _workflowService, _featureService, _asyncAlert, _loggerFactory, _project, _disciplines);
		}
	}
}
