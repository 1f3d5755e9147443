/*
 * Builds the "jump to" popover for a daily report detail screen. Each menu item invokes the
 * calling view model's JumpToCommand with one DailyReportSection as its parameter. Most titles are
 * localized format strings filled with the current item count of that section in the calling view
 * model's DailyReport. The items are added in a fixed order, and the menu is built synchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.ViewModels.DailyReports.Popovers;

public class DailyReportJumpToMenuViewModel : BaseMenuViewModel, IHasCallingViewModel<DailyReportDetailViewModel>
{
    /// <summary>
    /// Must be set before BuildMenuItemsAsync runs, because every item reads its command and counts
    /// from it.
    /// </summary>
    public DailyReportDetailViewModel CallingViewModel { get; set; }

    /// <summary>
    /// The counts are read once, when the menu is built, so titles do not follow later changes to
    /// the report.
    /// </summary>
    protected override Task BuildMenuItemsAsync()
    {
        // Weather is the only section without a count in its title.
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_weather",
            Name = Localize("DailyReportGroup_Weather"),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Weather
        });
        // HideDividerBelow is set on the Workforce, Health and Safety, Visitors and Photos items.
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_workforce",
            Name = LocalizeFormat("workforce_section_title", CallingViewModel.DailyReport.Workforces.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Workforce,
            HideDividerBelow = true
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl  = "res:icon_equipment",
            Name = LocalizeFormat("equipment_section_title", CallingViewModel.DailyReport.Equipment.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Equipment
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_healthsafety",
            Name = LocalizeFormat("health_safety_section_title", CallingViewModel.DailyReport.HealthSafety.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.HealthSafety,
            HideDividerBelow = true
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_visitors",
            Name = LocalizeFormat("visitors_section_title", CallingViewModel.DailyReport.Visitors.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Visitors,
            HideDividerBelow = true
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_delivery",
            Name = LocalizeFormat("delivery_section_title", CallingViewModel.DailyReport.Deliveries.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Deliveries
        });
        // Photos and Comments use the daily_report_*_jump_to keys; the other counted sections use
        // *_section_title keys.
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_camera",
            Name = LocalizeFormat("daily_report_photos_jump_to", CallingViewModel.DailyReport.Photos.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Photos,
            HideDividerBelow = true
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_documents",
            Name = LocalizeFormat("documents_section_title", CallingViewModel.DailyReport.Documents.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Documents
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_observations",
            Name = LocalizeFormat("observations_section_title", CallingViewModel.DailyReport.Observations.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Observations
        });
        MenuItems.Add(new MenuItemViewModel
        {
            IconUrl = "res:icon_comments",
            Name = LocalizeFormat("daily_report_comment_jump_to", CallingViewModel.DailyReport.Comments.Count),
            Command = CallingViewModel.JumpToCommand,
            CommmandParameter = DailyReportSection.Comments
        });

        // Nothing is awaited, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
