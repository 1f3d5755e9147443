using LannoDor.Client.Interfaces;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Modals;
using LannoDor.Platform;
using MvvmCross;
using MvvmCross.Commands;
using Xunit;
using static LannoDor.Tests.IssuesReportsWorkflowsTests;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// Issue tracking as the seeded user drives it from the project's issue list.
	[Collection("App")]
	public class IssueTrackingTests
	{
		// Creates an issue through the create screens: a new category, a new list (type), the title,
		// a priority and a due date, then saves it; answers the issue list's row for it.
		internal static async Task<(Setup Setup, IssuesViewModel Issues, IssueItemViewModel Row)> IssueCreated(string title)
		{
			var (setup, folder) = await ProjectOpened();
			await Until(() => folder.Items.Any(i => i.GetName() == "Architecture"), listed => listed);
			var issues = await IssuesOpened(setup, folder);
			await Until(() => issues.CanCreateAnIssue, can => can);
			await Tap(issues.CreateIssueCommand);
			var categories = await Screen<IssueSelectCategoryViewModel>(setup);
			await Tap(categories.CreateCategoryCommand);
			var newCategory = await Screen<EditIssueListModalViewModel>(setup);
			newCategory.IssueListTitle = "Electrical";
			newCategory.Acronym = "EL";
			await Tap(newCategory.OkCommand);
			Assert.Same(categories, await setup.Presenter.WaitFor<IssueSelectCategoryViewModel>(Wait));
			var category = (await Until(() => categories.Items.ToArray(), i => i.Any(c => c.Title == "Electrical"))).First(c => c.Title == "Electrical");
			await Tap(categories.CategorySelectedCommand, category);

			var detail = await Screen<IssueDetailViewModel>(setup);
			var service = Mvx.IoCProvider.Resolve<IIssueTrackingService>();
			service.CurrentIssue.DescriptionWithUpdate = title;

			await Tap(detail.EditTypeCommand);
			var types = await Screen<IssueSelectTypeModalViewModel>(setup);
			await Tap(types.CreateTypeCommand);
			var newType = await Screen<EditIssueListModalViewModel>(setup);
			newType.IssueListTitle = "Snag list";
			await Tap(newType.OkCommand);
			Assert.Same(types, await setup.Presenter.WaitFor<IssueSelectTypeModalViewModel>(Wait));
			var type = (await Until(() => types.Types.ToArray(), t => t.Any(x => x.Title == "Snag list"))).First(x => x.Title == "Snag list");
			if (!type.Selected) await Tap(types.ItemSelected, type);
			await Tap(types.OkCommand);
			await Until(() => service.CurrentIssue.IssueType, t => t != null);

			await Tap(detail.EditPriorityCommand);
			var priorities = await Screen<IssueSelectPriorityViewModel>(setup);
			var high = (await Until(() => priorities.Priorities.ToArray(), p => p.Length > 0)).First(p => p.DisplayName == "High");
			await Tap(priorities.ItemSelected, high);
			await Tap(priorities.OkCommand);
			await Until(() => service.CurrentIssue.IssuePriority, p => p != null);

			await Tap(detail.EditDueDateCommand);
			var dueDate = await Screen<IssueSelectDueDateViewModel>(setup);
			dueDate.SelectedDate = DateTime.Today.AddDays(14).AddHours(12);
			await Tap(dueDate.OkCommand);
			await Until(() => service.CurrentIssue.DueDate, d => d != null);

			Assert.Same(detail, await setup.Presenter.WaitFor<IssueDetailViewModel>(Wait));
			await Tap(detail.SaveIssueCommand);
			var rows = await Until(() => issues.Items?.ToArray() ?? [], r => r.Any(i => i.IssueDetails.Description == title));
			return (setup, issues, rows.First(i => i.IssueDetails.Description == title));
		}

		[Fact]
		public async Task AnIssueCreatedFromTheListIsListedAndStoredByTheServer()
		{
			var (_, _, row) = await IssueCreated("Cable tray loose");

			var stored = (await Mvx.IoCProvider.Resolve<IIssueTrackingServiceClient>().GetIssue(row.IssueDetails.Project.Id, row.IssueDetails.Id)).Payload;
			Assert.Equal("Cable tray loose", stored.Description);
			Assert.Equal(row.IssueDetails.Category.Id, stored.CategoryId);
			Assert.Equal(row.IssueDetails.IssuePriority.Id, stored.PriorityId);
			Assert.Equal(row.IssueDetails.IssueType.Id, stored.TypeId);
			Assert.NotNull(stored.DueDate);
		}
	}
}
