/*
 * Builds the entries of the report's "add" popover from the daily report view model stored in
 * CallingViewModel, which must be set before BuildMenuItemsAsync runs. The eight section entries
 * appear only when the report allows editing section data, and the comments entry only when it
 * allows editing general comments. If neither is allowed, the menu is empty. Every entry runs one
 * of the calling view model's commands, so the menu holds no logic of its own.
 */
namespace LannoDor.Core.ViewModels.DailyReports.Popovers;

public class DailyReportAddMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<DailyReportDetailViewModel>
{
	public DailyReportDetailViewModel CallingViewModel { get; set; }

	protected override Task BuildMenuItemsAsync()
	{
		var dailyReport = CallingViewModel.DailyReport;
		if (dailyReport.CanEditSectionData)
		{
			// HideDividerBelow joins an entry to the one after it, so the menu reads as groups:
			// workforce with equipment, and health and safety with visitors and delivery.
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_workforce",
				Name = Localize("workforce_add"),
				Command = CallingViewModel.AddWorkforceCommand,
				HideDividerBelow = true,
			});
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_equipment",
				Name = Localize("equipment_add"),
				Command = CallingViewModel.AddEquipmentCommand,
			});
			// These entries pass the menu itself as the command parameter.
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_healthsafety",
				Name = Localize("health_safety_add"),
				Command = CallingViewModel.AddHealthSafetyCommand,
				CommmandParameter = this,
				HideDividerBelow = true,
			});
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_visitors",
				Name = Localize("visitors_add"),
				Command = CallingViewModel.AddVisitorCommand,
				CommmandParameter = this,
				HideDividerBelow = true,
			});
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_delivery",
				Name = Localize("delivery_add"),
				Command = CallingViewModel.AddDeliveryCommand,
				CommmandParameter = this,
			});
			// Unlike the entries that pass the menu itself, the photo command receives the calling
			// view model's AddMenuButton.
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_camera",
				Name = Localize("photos_add"),
				Command = CallingViewModel.AddPhotoCommand,
				CommmandParameter = CallingViewModel.AddMenuButton,
			});
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_documents",
				Name = Localize("documents_add"),
				Command = CallingViewModel.LinkDocumentsCommand,
			});
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_observations",
				Name = Localize("observations_add"),
				Command = CallingViewModel.AddObservationCommand,
				CommmandParameter = this,
			});
		}
		if (dailyReport.CanEditGeneralComments)
		{
			MenuItems.Add(new MenuItemViewModel
			{
				IconUrl = "res:icon_comments",
				Name = Localize("daily_report_comment_add"),
				Command = CallingViewModel.ScrollToCommentsCommand
			});
		}

		// All work is synchronous, so a completed task is returned.
		return Task.CompletedTask;
	}
}
