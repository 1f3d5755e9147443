using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Core.ViewModels.Workflows.Entities;

namespace LannoDor.Core.ViewModelsContext
{
    /// <summary>
    /// A central service that holds the current user choices
    /// over different view models. Like the current active document
    /// in a project or the selected daily report
    /// </summary>
    public interface IContextManager
    {
        /// <summary>
        /// Project-scoped states, loaded per project and cleared by ResetProjectContext.
        /// </summary>
        IProjectState<DailyReportViewModel> DailyReports { get; }
        IProjectState<WorkflowViewModel> Workflows { get; }

        /// <summary>
        /// Conversational state of the embedded agent chat. This property is always set
        /// — it does not require project context.
        /// </summary>
        AgentChatState Agent { get; }

        /// <summary>
        /// Whether the offline survey can be shown.
        /// </summary>
        bool OfflineSurveyAvailable { get; set; }

        void ResetProjectContext();
    }
}
