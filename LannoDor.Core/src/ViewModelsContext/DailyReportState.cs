/*
 * Loads a project's daily reports into view models and keeps them in step with add and remove
 * notifications from the report service. Load sets the project id and role that the handlers use,
 * and ResetContext drops the subscriptions and disposes the held view models.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModelsContext
{
	public class DailyReportState : ProjectState<DailyReportViewModel>
	{
		private readonly SerialDisposable _addedSubscriptions = new();
		private readonly SerialDisposable _removedSubscriptions = new();
		private readonly IDailyReportService _dailyReportService;
		private readonly IAccountService _accountService;
		private readonly IProjectService _projectService;
		private readonly MvxResxTextProvider _textProvider;
		
		private Guid _projectId;
		private ProjectRole _projectRole;

		public DailyReportState(IDailyReportService dailyReportService, IAccountService accountService, IProjectService projectService, IMvxTextProvider textProvider)
		{
			_dailyReportService = dailyReportService;
			_accountService = accountService;
			_projectService = projectService;
			// The as cast leaves this null when the provider is another type, and that null is
			// then passed into every view model.
			_textProvider = textProvider as MvxResxTextProvider;
		}

		public override async Task Load(Guid projectId)
		{
			_projectId = projectId;
			_projectRole = await _projectService.GetProjectRole(projectId);

			// _projectId is already set when this throws, but the stored list and subscriptions
			// keep whatever the previous load left.
			if (!_projectRole.HasDailyReportsAccess())
				throw new Exception($"Unable to load daily reports: user doesn't have report access with role {_projectRole}");

			var apiViewModels = (await _dailyReportService.GetDailyReports(projectId))
				.Safe()
				.Select(dr => new DailyReportViewModel(dr, _accountService.Account.Id, _projectRole, _textProvider))
				.Where(vm => vm.IsReportManager || vm.IsReporter)
				.ToArray();

			ReplaceAll(apiViewModels);

			// Assigning to a SerialDisposable disposes the subscription it held, so a repeated
			// Load leaves one handler per stream.
			_addedSubscriptions.Disposable = _dailyReportService.ObserveDailyReportAdded().Subscribe(OnAddDailyReport);
			_removedSubscriptions.Disposable = _dailyReportService.ObserveDailyReportRemoved().Subscribe(OnRemoveDailyReport);
		}

		private void OnAddDailyReport(DailyReport report)
		{
			if (report.ProjectId != _projectId)
				return;

			AddOrUpdate(new DailyReportViewModel(report, _accountService.Account.Id, _projectRole, _textProvider));
		}

		private void OnRemoveDailyReport(Guid id)
		{
			// Looked up before removal so the removed view model can still be disposed; an unknown
			// id gives null and nothing is disposed.
			var report = Find(id);

			Remove(id);

			report?.Dispose();
		}

		public override void ResetContext()
		{
			_addedSubscriptions.Disposable = null;
			_removedSubscriptions.Disposable = null;
			_projectId = Guid.Empty;
			_projectRole = default;

			// The snapshot is taken before the base clears the dictionary, so the view models can
			// be disposed after they leave the list.
			var items = List();

			base.ResetContext();

			foreach (var reportVM in items)
				reportVM.Dispose();
		}
	}
}
