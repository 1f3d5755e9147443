/*
 * Bundles the per-project daily report, workflow and agent chat state, each built through the
 * MvvmCross IoC container, and clears all three together.
 */
using MvvmCross;
using LannoDor.Client.Entities;
using LannoDor.Core.ViewModels.Agent;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.ViewModelsContext
{
	public class ContextManager : IContextManager
	{
		public IProjectState<DailyReportViewModel> DailyReports { get; } = Mvx.IoCProvider.IoCConstruct<DailyReportState>();

		public IProjectState<WorkflowViewModel> Workflows { get; } = Mvx.IoCProvider.IoCConstruct<WorkflowState>();
		
		public AgentChatState Agent { get; } = Mvx.IoCProvider.IoCConstruct<AgentChatState>();

		/// <summary>
		/// Always reads false; assigned values are discarded.
		/// </summary>
		public bool OfflineSurveyAvailable { get => false; set { } }

		public void ResetProjectContext()
		{
			DailyReports.ResetContext();
			Workflows.ResetContext();
			Agent.Reset();
		}
	}
}
