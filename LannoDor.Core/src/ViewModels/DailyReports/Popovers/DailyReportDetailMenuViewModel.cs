/*
 * Builds the report's overflow popover from the daily report view model stored in
 * CallingViewModel. The share, export and expand/collapse entries are always appended first.
 * Workflow entries are then placed in front with Insert(0, ...), so the if blocks run in the
 * reverse of their display order, and reordering them changes the menu. Delete is appended last
 * and marked destructive.
 */
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.DailyReports.Popovers;

public class DailyReportDetailMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<DailyReportDetailViewModel>
{
	public DailyReportDetailViewModel CallingViewModel { get; set; }

	protected override Task BuildMenuItemsAsync()
	{
		MenuItems.Add(new MenuItemViewModel
		{
			Name = Localize("share"),
			Command = CallingViewModel.ShareLinkCommand,
			CommmandParameter = CallingViewModel.DailyReportMenuButton,
		});
		MenuItems.Add(new MenuItemViewModel
		{
			Name = Localize("daily_report_generate_pdf"),
			HideDividerBelow = true,
			Command = CallingViewModel.ExportPDFCommand,
		});
		MenuItems.Add(new MenuItemViewModel
		{
			Name = Localize("daily_report_generate_xls"),
			Command = CallingViewModel.ExportXLSCommand,
		});
		// Collapse and expand share one command and differ only in the boolean parameter: false
		// collapses, true expands.
		MenuItems.Add(new MenuItemViewModel
		{
			Name = Localize("daily_report_collapse_all"),
			HideDividerBelow = true,
			Command = CallingViewModel.ExpandCollapseAllCommand,
			CommmandParameter = false,
		});
		MenuItems.Add(new MenuItemViewModel
		{
			Name = Localize("daily_report_expand_all"),
			Command = CallingViewModel.ExpandCollapseAllCommand,
			CommmandParameter = true,
		});
		// Inserted at the top here, but later insertions push it down below the approve/reject and
		// commit/submit entries.
		if (CallingViewModel.DailyReport.CanEditReportDetails)
		{
			MenuItems.Insert(0, new MenuItemViewModel
			{
				Name = Localize("daily_report_edit_report_details"),
				Command = CallingViewModel.EditReportDetailsCommand,
			});
		}
		if (CallingViewModel.CanReview)
		{
			// Approve goes to index 0 and reject to index 1, ahead of edit details. With every
			// flag set, the final order is commit/submit, approve, reject, edit details, share,
			// PDF, XLS, collapse, expand, delete.
			MenuItems.Insert(0, new MenuItemViewModel
			{
				Name = Localize("approve"),
				HideDividerBelow = true,
				Command = CallingViewModel.ApproveCommand,
			});
			MenuItems.Insert(1, new MenuItemViewModel
			{
				Name = Localize("reject"),
				Command = CallingViewModel.RejectCommand,
			});
		}
		if (CallingViewModel.CanCommit || CallingViewModel.CanSubmit)
		{
			// The label depends on HasReviewer, not on which flag passed: without a reviewer the
			// entry commits, with one it submits.
			MenuItems.Insert(0, !CallingViewModel.DailyReport.HasReviewer
				? new MenuItemViewModel { Name = Localize("commit"), Command = CallingViewModel.CommitCommand }
				: new MenuItemViewModel { Name = Localize("submit"), Command = CallingViewModel.SubmitCommand });
		}
		if (CallingViewModel.DailyReport.CanDelete)
		{
			MenuItems.Add(new MenuItemViewModel
			{
				Name = Localize("delete"),
				Command = CallingViewModel.DeleteCommand,
				IsDestructive = true,
			});
		}

		return Task.CompletedTask;
	}
}
