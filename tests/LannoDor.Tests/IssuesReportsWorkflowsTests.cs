using System.Reactive.Linq;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.DailyReports;
using LannoDor.Core.ViewModels.Preferences;
using LannoDor.Core.ViewModels.Workflows;
using LannoDor.Core.ViewModels.Workflows.Entities;
using MvvmCross.Commands;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Modals;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Platform;
using Xunit;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// Issue tracking, daily reports, workflows and the plan board, from the seeded project's folder screen.
	[Collection("App")]
	public class IssuesReportsWorkflowsTests
	{
		internal static async Task<T> Until<T>(Func<T> read, Func<T, bool> done)
		{
			for (var i = 0; i < 600 && !done(read()); i++)
			{
				await Task.Delay(100);
			}
			return read();
		}

		// A user's tap: the command runs on the main thread, as a view runs it; an async command's run is awaited.
		internal static Task Tap(System.Windows.Input.ICommand command, object parameter = null) =>
			MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Base.IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() =>
			{
				if (command is IMvxAsyncCommand run) return run.ExecuteAsync(parameter);
				if (command.GetType().GetMethod("ExecuteAsync") is { } runWith) return (Task)runWith.Invoke(command, new[] { parameter });
				command.Execute(parameter);
				return Task.CompletedTask;
			}, maskExceptions: false);

		internal static async Task<T> Screen<T>(Setup setup) where T : class, MvvmCross.ViewModels.IMvxViewModel
			=> Assert.IsType<T>(await setup.Presenter.WaitFor<T>(Wait));

		// Signs in and opens the seeded project "Harbour Office Tower", as the user taps it on home.
		internal static async Task<(Setup Setup, FolderViewModel Folder)> ProjectOpened()
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = await Screen<HomeViewModel>(setup);
			var projects = await Until(() => home.Projects, p => p is { Count: > 0 });
			var project = projects.Single(p => p.Project.Name == "Harbour Office Tower");
			home.ProjectSelected.Execute(project);
			return (setup, await Screen<FolderViewModel>(setup));
		}

		internal static async Task<IssuesViewModel> IssuesOpened(Setup setup, FolderViewModel folder)
		{
			await Tap(folder.ShowIssuesPhotoMenu);
			var menu = await Screen<IssuesPhotoMenuViewModel>(setup);
			await Tap(menu.ToggleIssuesView);
			return await Screen<IssuesViewModel>(setup);
		}

		[Fact]
		public async Task IssueListOpensFromTheProjectsFolderScreen()
		{
			var (setup, folder) = await ProjectOpened();

			var issues = await IssuesOpened(setup, folder);

			Assert.Same(issues, setup.Presenter.Current);
		}

		// The stand-in grants no licensed module: the menu's daily reports show the pro-ad screen.
		[Fact]
		public async Task DailyReportsWithoutALicenceShowTheProAd()
		{
			var (setup, folder) = await ProjectOpened();
			var menu = folder.NavigationMenuViewModel;
			await Until(() => menu.IsDailyReportsProBadgeVisible, v => v);

			menu.DailyReportsCommand.Execute(null);

			Assert.True((await Screen<DailyReportsProAdViewModel>(setup)).IsDailyReportsProBadgeVisible);
		}

		[Fact]
		public async Task PlanBoardWithoutALicenceShowsTheProAd()
		{
			var (setup, folder) = await ProjectOpened();
			var menu = folder.NavigationMenuViewModel;
			await Until(() => menu.IsPlanProBadgeVisible, v => v);

			menu.PlanCommand.Execute(null);

			Assert.True((await Screen<PlanProAdViewModel>(setup)).IsPlanProBadgeVisible);
			// Nor are the seeded plan rows synced down by the project's sync (done once it has a date).
			await setup.Resolve<LannoDor.Core.Services.GlobalSyncService>().GetAndObserveSyncStatus(false)
				.FirstAsync(s => s?.ProjectId == folder.ProjectId && s.State == LannoDor.Core.Interfaces.SyncState.Completed && s.LastSyncDate != null).Timeout(Wait);
			var db = await setup.Resolve<LannoDor.Database.IDatabaseService>().GetUserDatabase(setup.Resolve<LannoDor.Core.Interfaces.IAccountService>().Account);
			Assert.Empty(await (await db.GetRepository<LannoDor.Client.Entities.Plan.PlanItem>()).List(i => i.ProjectId == folder.ProjectId));
		}

		// Without the workflow licence the seeded RFI type is not synced down: the menu offers the ad item, which shows the pro-ad screen.
		[Fact]
		public async Task WorkflowsWithoutALicenceOfferOnlyTheProAd()
		{
			var (setup, folder) = await ProjectOpened();
			var menu = folder.NavigationMenuViewModel;
			var types = await Until(() => menu.WorkflowTypes, t => t?.Any(w => w.IsAd) == true);

			await ((IMvxAsyncCommand<WorkflowTypeItemViewModel>)menu.WorkflowsCommand).ExecuteAsync(types.Single(w => w.IsAd));

			Assert.DoesNotContain(types, w => w.WorkflowType.NameSingular == "RFI");
			Assert.IsType<WorkflowsProAdViewModel>(await setup.Presenter.WaitFor<WorkflowsProAdViewModel>(Wait));
		}
	}
}
