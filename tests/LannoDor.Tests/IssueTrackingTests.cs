/*
 * Drives the issue tracking screens end to end through their MvvmCross view models, tapping
 * commands as a user would. Most tests open the seeded project's issue list, and each then checks
 * what the screens show, what the issue tracking client fetches back from the server, or both. The
 * private helpers chain together: IssueListOpened feeds IssueStarted, IssueSaved saves the detail
 * screen that IssueStarted opened, and IssueOpened combines them to reopen a new issue from its
 * row. Waiting is done by polling. The shared Until reads a value every 100 ms for up to 600 tries
 * and returns the last read without asserting, and Stored does the same against the server, so the
 * asserts that follow report any timeout. Edits go either through screen commands or straight onto
 * the service's CurrentIssue, which the helpers first make sure is the issue under test.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking.Modals;
using LannoDor.Platform;
using MvvmCross;
using Xunit;
using static LannoDor.Tests.IssuesReportsWorkflowsTests;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// Issue tracking as the seeded user drives it from the project's issue list.
	[Collection("App")]
	public class IssueTrackingTests
	{
		/// <summary>
		/// Expression-bodied, so the container is asked for the service on every access rather than
		/// once.
		/// </summary>
		private static IIssueTrackingService Service => Mvx.IoCProvider.Resolve<IIssueTrackingService>();

		// Opens the seeded project's issue list once the project is listed, the list's first sync
		// down (which reloads the list) has landed and issues may be created.
		private static async Task<(Setup Setup, IssuesViewModel Issues)> IssueListOpened()
		{
			var (setup, folder) = await ProjectOpened();
			// The folder lists its items asynchronously, and "Architecture" appearing is taken as
			// the sign that the project's contents have loaded.
			await Until(() => folder.Items.Any(i => i.GetName() == "Architecture"), listed => listed);
			var issues = await IssuesOpened(setup, folder);
			// The issues screen can be shown before creating is allowed, so CreateIssueCommand is
			// not tapped until this flag turns true.
			await Until(() => issues.CanCreateAnIssue, can => can);
			// Awaiting the sync here means the reload it causes happens before any test adds rows
			// that it then waits for.
			await Service.SyncDownCurrentProject();
			return (setup, issues);
		}

		// Starts an issue from the list in the category with this title; answers its screen.
		private static async Task<IssueDetailViewModel> IssueStarted(Setup setup, IssuesViewModel issues, string category)
		{
			await Tap(issues.CreateIssueCommand);
			var categories = await Screen<IssueSelectCategoryViewModel>(setup);
			// The category list fills in asynchronously. If the title never appears within the
			// wait, First throws and fails the test.
			var item = (await Until(() => categories.Items.ToArray(), i => i.Any(c => c.Title == category))).First(c => c.Title == category);
			await Tap(categories.CategorySelectedCommand, item);
			return await Screen<IssueDetailViewModel>(setup);
		}

		// Saves the new issue with its title typed in; answers its row once the list shows it.
		private static async Task<IssueItemViewModel> IssueSaved(IssuesViewModel issues, IssueDetailViewModel detail, string title)
		{
			// The title is written onto the service's current issue, which the new detail screen
			// edits, before Save is tapped.
			Service.CurrentIssue.DescriptionWithUpdate = title;
			await Tap(detail.SaveIssueCommand);
			// Items can be null while the list is still loading, so an empty array stands in and
			// the predicate never throws. If no row has the title after about 60 s, the First
			// below throws.
			var rows = await Until(() => issues.Items?.ToArray() ?? [], r => r.Any(i => i.IssueDetails.Description == title));
			return rows.First(i => i.IssueDetails.Description == title);
		}

		// Creates an issue in the seeded category and opens it from the list.
		private static async Task<(Setup Setup, IssuesViewModel Issues, IssueDetailViewModel Detail, IssueModel Issue)> IssueOpened(string title)
		{
			var (setup, issues) = await IssueListOpened();
			var row = await IssueSaved(issues, await IssueStarted(setup, issues, "General"), title);
			// Tapping the row opens the saved issue's own detail screen, not the one it was
			// created on.
			await Tap(issues.IssueSelectedCommand, row);
			var detail = await Screen<IssueDetailViewModel>(setup);
			// Waits until the service's current issue is the row's model, so that callers who edit
			// Service.CurrentIssue change this issue and no other.
			await Until(() => Service.CurrentIssue, shown => shown == row.IssueDetails);
			return (setup, issues, detail, row.IssueDetails);
		}

		// The issue as the server stand-in stores it, once it shows what the test waits for.
		private static async Task<Issue> Stored(IssueModel issue, Func<Issue, bool> done)
		{
			// Queries the server directly through the client, bypassing the app's local copy, so
			// the asserts see what was actually stored.
			var client = Mvx.IoCProvider.Resolve<IIssueTrackingServiceClient>();
			var stored = (await client.GetIssue(issue.Project.Id, issue.Id)).Payload;
			// The first fetch is checked before any delay, then up to 600 more fetches follow at
			// 100 ms intervals. The done predicate gets each payload as fetched, which can be null
			// before the server has the issue; this is why existence is waited on with i => i !=
			// null.
			for (var i = 0; i < 600 && !done(stored); i++)
			{
				await Task.Delay(100);
				stored = (await client.GetIssue(issue.Project.Id, issue.Id)).Payload;
			}
			// Returns the last payload even if done never held; the caller's asserts decide.
			return stored;
		}

		// The issue's priority picked on its screen, once the screen shows it.
		private static async Task PriorityPicked(Setup setup, IssueDetailViewModel detail, string priority)
		{
			await Tap(detail.EditPriorityCommand);
			var priorities = await Screen<IssueSelectPriorityViewModel>(setup);
			await Tap(priorities.ItemSelected, priorities.Priorities.First(p => p.DisplayName == priority));
			await Tap(priorities.OkCommand);
			// Uses p?. because the current issue may have no priority until the pick reaches it.
			await Until(() => Service.CurrentIssue.IssuePriority, p => p?.DisplayName == priority);
		}

		// The issue's assignee picker, as the user toggles the seeded user in it and saves.
		private static async Task AssigneeToggled(Setup setup, IssueDetailViewModel detail)
		{
			await Tap(detail.EditAssigneeCommand);
			var picker = await Screen<IssueSelectAssigneeViewModel>(setup);
			// Users loads asynchronously, so FirstOrDefault stays null until the seeded user is
			// listed. Tapping ItemSelected flips that user's selection, which is why calling this
			// helper twice removes the assignee again.
			await Tap(picker.ItemSelected, await Until(() => picker.Users.FirstOrDefault(u => u.Email == SeededEmail), u => u != null));
			await Tap(picker.OkCommand);
		}

		// A picker of the project's lists (categories, types): a new entry made there, then picked.
		private static async Task<SelectableIssueListItemViewModel> NewEntry(Setup setup, Func<IEnumerable<SelectableIssueListItemViewModel>> entries, System.Windows.Input.ICommand create, string title, string acronym = null)
		{
			// Keeps the picker that is on screen before the edit modal opens, so that the check
			// below can prove closing the modal returns to that same picker.
			var picker = setup.Presenter.Current;
			await Tap(create);
			var edit = await Screen<EditIssueListModalViewModel>(setup);
			edit.IssueListTitle = title;
			// Left null when no acronym is given, as for types, which pass none.
			edit.Acronym = acronym;
			await Tap(edit.OkCommand);
			// Assert.Same fails if the wait ends on any other screen.
			Assert.Same(picker, await Until(() => setup.Presenter.Current, current => current == picker));
			// The new entry shows up in the picker only after it is created, so entries is polled
			// until its title appears.
			return (await Until(() => entries().ToArray(), e => e.Any(x => x.Title == title))).First(x => x.Title == title);
		}

		[Fact]
		public async Task AnIssueCreatedWithANewCategoryListPriorityAndDueDateIsListedAndStoredByTheServer()
		{
			var (setup, issues) = await IssueListOpened();
			// The "N" format gives 32 hex digits without dashes, and [..6] keeps the first six,
			// for example "3fa9c1". Reusing them in the category and type titles and as the
			// acronym keeps each run's entries apart.
			var name = Guid.NewGuid().ToString("N")[..6];
			await Tap(issues.CreateIssueCommand);
			var categories = await Screen<IssueSelectCategoryViewModel>(setup);
			// The created category is returned by NewEntry and then tapped as the user's choice,
			// which moves on to the detail screen.
			await Tap(categories.CategorySelectedCommand, await NewEntry(setup, () => categories.Items, categories.CreateCategoryCommand, $"Electrical {name}", name));
			var detail = await Screen<IssueDetailViewModel>(setup);

			await Tap(detail.EditTypeCommand);
			var types = await Screen<IssueSelectTypeModalViewModel>(setup);
			var type = await NewEntry(setup, () => types.Types, types.CreateTypeCommand, $"Snag list {name}");
			// Only taps when creating the type did not already select it; a tap on a selected
			// entry would turn it off.
			if (!type.Selected) await Tap(types.ItemSelected, type);
			await Tap(types.OkCommand);
			// Waits for the chosen type to reach the current issue before the priority picker
			// opens.
			await Until(() => Service.CurrentIssue.IssueType, t => t != null);
			await PriorityPicked(setup, detail, "High");
			await Tap(detail.EditDueDateCommand);
			var dueDate = await Screen<IssueSelectDueDateViewModel>(setup);
			// Local midnight today plus 14 days plus 12 hours, which is midday two weeks from now.
			dueDate.SelectedDate = DateTime.Today.AddDays(14).AddHours(12);
			await Tap(dueDate.OkCommand);
			await Until(() => Service.CurrentIssue.DueDate, d => d != null);
			var row = await IssueSaved(issues, detail, "Cable tray loose");

			// Only waits for the issue to exist on the server. The asserts then compare the
			// server's ids with those of the row's model.
			var stored = await Stored(row.IssueDetails, i => i != null);
			Assert.Equal("Cable tray loose", stored.Description);
			Assert.Equal(row.IssueDetails.Category.Id, stored.CategoryId);
			// The type title is checked on the listed model, because the stored issue carries only
			// the type's id.
			Assert.Equal($"Snag list {name}", row.IssueDetails.IssueType.Title);
			Assert.Equal(row.IssueDetails.IssueType.Id, stored.TypeId);
			Assert.Equal("High", row.IssueDetails.IssuePriority.DisplayName);
			Assert.Equal(row.IssueDetails.IssuePriority.Id, stored.PriorityId);
			Assert.Equal(row.IssueDetails.DueDate, stored.DueDate);
		}

		[Fact]
		public async Task AnAssigneePickedOnANewIssueIsStoredWithItsTaskAndCanBeChangedLater()
		{
			var (setup, issues) = await IssueListOpened();
			var detail = await IssueStarted(setup, issues, "General");
			// The new issue has no assignee yet, so this toggle assigns the seeded user.
			await AssigneeToggled(setup, detail);
			// Saving is held back until the assignee has reached the current issue, so that the
			// save includes it.
			await Until(() => Service.CurrentIssue.HasAssignee, assigned => assigned);
			var row = await IssueSaved(issues, detail, "Window seal torn");

			var stored = await Stored(row.IssueDetails, i => i != null);
			Assert.Equal(IssueStatus.Open, stored.Status);
			// The server stores an assignee as a task, and Assert.Single fails unless there is
			// exactly one.
			var task = Assert.Single(stored.Tasks);
			// The seeded user is the signed-in account, so the task's assignee must be that
			// account's id.
			Assert.Equal(Mvx.IoCProvider.Resolve<IAccountService>().Account.Id, task.AssigneeId);
			Assert.Equal(IssueStatus.Open, task.Status);
			await Tap(issues.IssueSelectedCommand, row);
			// Toggling the same user on the reopened issue unassigns them, and there is no
			// separate save step.
			await AssigneeToggled(setup, await Screen<IssueDetailViewModel>(setup));
			// Waits until the server lists no tasks at all, then asserts that directly.
			Assert.Empty((await Stored(row.IssueDetails, i => i.Tasks.Length == 0)).Tasks);
		}

		[Fact]
		public async Task AnIssuesTitleAndStatusEditedOnItsScreenAreStoredByTheServer()
		{
			var (setup, issues, detail, issue) = await IssueOpened("Door frame scratched");

			// No save is tapped: setting DescriptionWithUpdate alone is expected to reach the
			// server, as the wait below checks.
			Service.CurrentIssue.DescriptionWithUpdate = "Door frame dented";
			// The description has to be stored before the close, so that the final asserts see
			// both changes.
			await Stored(issue, i => i.Description == "Door frame dented");
			// The tap is discarded rather than awaited, and the close screen it opens is answered
			// while the command is still running.
			_ = Tap(detail.CloseIssueCommand);
			var close = await Screen<IssueCloseViewModel>(setup);
			// Any reason will do, so the first one listed is taken.
			await Tap(close.ItemSelected, close.CloseReasons.First());
			await Tap(close.DoneCommand);

			var stored = await Stored(issue, i => i.Status == IssueStatus.Closed);
			Assert.Equal(IssueStatus.Closed, stored.Status);
			Assert.Equal("Door frame dented", stored.Description);
			// Waits until no row has the issue's id, then asserts that it is absent, so a closed
			// issue drops out of the list.
			Assert.DoesNotContain(await Until(() => issues.Items.ToArray(), i => i.All(x => x.IssueDetails.Id != issue.Id)), x => x.IssueDetails.Id == issue.Id);
		}

		[Fact]
		public async Task ACommentPostedOnAnIssueIsListedAndStoredByTheServer()
		{
			var (setup, _, detail, issue) = await IssueOpened("Socket missing");
			await Tap(detail.ShowCommentsCommand);
			var comments = await Screen<IssueCommentViewModel>(setup);

			comments.Comment = "Ordered, fitted on Monday";
			await Tap(comments.PostCommentCommand);

			await Until(() => comments.Comments.ToArray(), c => c.Any(x => x.Comment == "Ordered, fitted on Monday"));
			Assert.Contains(comments.Comments, c => c.Comment == "Ordered, fitted on Monday");
			// Comments?.Length > 0 is false while Comments is null, so the wait lasts until at
			// least one comment is stored.
			Assert.Contains((await Stored(issue, i => i.Comments?.Length > 0)).Comments, c => c.Comment == "Ordered, fitted on Monday");
		}

		[Fact]
		public async Task AnIssuesHistoryShowsItsCreationAndChanges()
		{
			var (setup, _, detail, _) = await IssueOpened("Pipe leaking");
			await Tap(detail.EditDueDateCommand);
			var dueDate = await Screen<IssueSelectDueDateViewModel>(setup);
			// Midday one week from today. The change is expected to add a DueDate event to the
			// history.
			dueDate.SelectedDate = DateTime.Today.AddDays(7).AddHours(12);
			await Tap(dueDate.OkCommand);
			await Until(() => Service.CurrentIssue.DueDate, d => d != null);

			await Tap(detail.ShowHistoryCommand);
			await Screen<IssueHistoryViewModel>(setup);

			// History can be null before the screen loads it, so an empty array is used. The wait
			// is for the DueDate event, and the Created event is then expected to be in the same
			// read.
			var history = await Until(() => Service.CurrentIssue.History?.ToArray() ?? [], h => h.Any(x => x.Event == IssueHistoryEvent.DueDate));
			Assert.Contains(history, h => h.Event == IssueHistoryEvent.Created);
			Assert.Contains(history, h => h.Event == IssueHistoryEvent.DueDate);
		}

		[Fact]
		public async Task APhotoPickedOnAnIssueIsAttachedAndStoredByTheServer()
		{
			var (setup, _, detail, issue) = await IssueOpened("Ceiling stain");
			// A random file name in the temp folder, so that parallel or repeated runs never share
			// a file.
			var photo = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.jpg");
			// A blank 16×16 bitmap encoded as JPEG at quality 80 is enough for a valid image file.
			using (var bitmap = new SkiaSharp.SKBitmap(16, 16))
			using (var jpeg = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80))
			{
				File.WriteAllBytes(photo, jpeg.ToArray());
			}
			((PhotoManager)Mvx.IoCProvider.Resolve<LannoDor.Core.PlatformIntegrations.IPhotoManager>()).Pick(photo);
			await Tap(detail.ShowPhotosCommand);
			var photos = await Screen<IssueSelectPhotoViewModel>(setup);

			await Tap(photos.AddPhotos);

			// Photos can be null before any is attached, so an empty array is used until at least
			// one appears.
			var attached = await Until(() => Service.CurrentIssue.Photos?.ToArray() ?? [], p => p.Length > 0);
			var stored = await Stored(issue, i => i.Photos?.Length > 0);
			// Both Single calls fail if more than one photo exists, so this also proves that
			// exactly one was attached and stored.
			Assert.Equal(attached.Single().Id, stored.Photos.Single().Id);
		}

		[Fact]
		public async Task FilteringTheListByAPriorityListsOnlyTheIssuesOfThatPriority()
		{
			var (setup, issues) = await IssueListOpened();
			var detail = await IssueStarted(setup, issues, "General");
			// Only the first issue gets High; the second keeps whatever priority a new issue
			// starts with.
			await PriorityPicked(setup, detail, "High");
			await IssueSaved(issues, detail, "Fire door jammed");
			await IssueSaved(issues, await IssueStarted(setup, issues, "General"), "Paint chipped");

			await Tap(issues.ShowListFiltersCommand);
			var filters = await Screen<IssuesListFilterViewModel>(setup);
			var high = await Until(() => filters.IssuePriorities.FirstOrDefault(p => p.DisplayName == "High"), p => p != null);
			await Tap(filters.IssuePrioritySelectedCommand, high);

			// All is true for an empty array, so an empty list would also end the wait. The
			// Contains assert below is what proves the High issue is still listed.
			var listed = await Until(() => issues.Items.ToArray(), i => i.All(x => x.IssueDetails.IssuePriority?.DisplayName == "High"));
			Assert.Contains(listed, i => i.IssueDetails.Description == "Fire door jammed");
			Assert.DoesNotContain(listed, i => i.IssueDetails.Description == "Paint chipped");
		}

		// A custom field's value changed on a new issue before it is saved is stored once, with the last value.
		[Fact]
		public async Task ACustomFieldValueChangedOnANewIssueIsStoredOnceWithTheLastValue()
		{
			var (setup, issues) = await IssueListOpened();
			var detail = await IssueStarted(setup, issues, "General");
			// Each call opens the "Storey" field's picker, picks the value and waits for the
			// detail screen to show it. CustomFields may be null at first, hence ?. in the lookup.
			async Task ValuePicked(string value)
			{
				await Tap(detail.EditCustomFieldCommand, await Until(() => detail.CustomFields?.FirstOrDefault(f => f.Name == "Storey"), f => f != null));
				var picker = await Screen<IssueSelectCustomFieldModalViewModel>(setup);
				await Tap(picker.ItemSelected, picker.CustomValues.First(v => v.Title == value));
				await Tap(picker.OkCommand);
				await Until(() => detail.CustomFields.First(f => f.Name == "Storey").Value, v => v == value);
			}
			await ValuePicked("Ground floor");
			// The second pick replaces the first before the issue has ever been saved.
			await ValuePicked("First floor");
			var row = await IssueSaved(issues, detail, "Beam notched");

			// Assert.Single fails if both picks were stored as separate relations.
			var relation = Assert.Single((await Stored(row.IssueDetails, i => i != null)).FieldValueRelations);
			// The expected id comes from the service's own list of custom values for the title
			// "First floor".
			Assert.Equal(Service.IssueCustomValues.Single(v => v.Title == "First floor").Id, relation.ValueId);
		}

		// An issue points at its document's first revision; the list shows it on the current revision.
		[Fact]
		public async Task AnIssueOnARevisedDocumentIsListedWithItsCurrentRevision()
		{
			var (_, issues) = await IssueListOpened();
			// The issue is created through the client, bypassing the screens, with only the fields
			// set here.
			var issue = new Issue
			{
				Id = Guid.NewGuid(), ProjectId = Service.CurrentProjectId, IsActive = true, Description = "Lintel cracked",
				CategoryId = Service.IssueCategories.First(c => c.Title == "General").Id, PriorityId = Service.DefaultIssuePriority.Id,
				DocumentId = Guid.Parse("3c4d5e6f-7a8b-4c92-8db3-c4d5e6f7a8b9"), // Level 2, first revision
			};
			Assert.True((await Mvx.IoCProvider.Resolve<IIssueTrackingServiceClient>().CreateIssue(issue)).IsSuccessful);
			// The app learns of an issue created this way only when it syncs, so the sync is
			// awaited before polling the list.
			await Service.SyncDownCurrentProject();

			var rows = await Until(() => issues.Items?.ToArray() ?? [], r => r.Any(i => i.IssueDetails.Id == issue.Id));
			var document = rows.First(i => i.IssueDetails.Id == issue.Id).IssueDetails.Document;
			Assert.Equal("Level 2", document?.Name);
			// Reached only if Name matched, since a null document fails the assert above first.
			Assert.True(document.IsCurrentRevision);
		}

		// The open comment screen follows an update of the issue that brings a comment made elsewhere.
		[Fact]
		public async Task TheCommentScreenShowsACommentThatAnUpdateOfTheIssueBrings()
		{
			var (setup, _, detail, issue) = await IssueOpened("Tile cracked");
			await Tap(detail.ShowCommentsCommand);
			var comments = await Screen<IssueCommentViewModel>(setup);
			// Adding the comment through the client, bypassing the app, leaves the app's copy of
			// the issue unaware of it until the next update.
			await Mvx.IoCProvider.Resolve<IIssueTrackingServiceClient>().AddIssueComment(issue.Project.Id, issue.Id, "Seen from the site office", DateTimeOffset.Now);

			// Any successful update of the current issue will do; the due date is only a change to
			// send. True means the update succeeded.
			Assert.True(await Service.UpdateCurrentIssue(nameof(Issue.DueDate), new DateTimeOffset(DateTime.Today.AddDays(3).AddHours(12)), null));

			var shown = await Until(() => comments.Comments.ToArray(), c => c.Any(x => x.Comment == "Seen from the site office"));
			Assert.Contains(shown, c => c.Comment == "Seen from the site office");
		}

		// Syncing a second project keeps the priorities that the first project's sync stored.
		[Fact]
		public async Task SyncingAnotherProjectKeepsTheFirstProjectsPriorities()
		{
			var (setup, folder) = await ProjectOpened();
			var db = await setup.Resolve<LannoDor.Database.IDatabaseService>().GetUserDatabase(setup.Resolve<IAccountService>().Account);
			var priorities = await db.GetRepository<IssuePriority>();
			// Reads from the local user database, not from the server, and filters by the opened
			// project's id.
			async Task<bool> Kept() => (await priorities.List(p => p.ProjectId == folder.ProjectId)).Any(p => p.DisplayName == "High");
			// Waits until the first project's sync has stored its priorities; the assert after it
			// fails if that never happens.
			await ViewerTests.UntilAsync(Kept);
			Assert.True(await Kept());

			var projects = await db.GetRepository<LannoDor.Client.Entities.Project>();
			// Single fails unless exactly one project with this name is in the user's database.
			var other = (await projects.List(p => p.Name == "Riverside School")).Single();
			// ignoreThrottle forces the sync to run now, even though a sync has just happened.
			Assert.True(await setup.Resolve<LannoDor.Core.Services.GlobalSyncService>().SyncProject(other.Id, ignoreThrottle: true));

			Assert.True(await Kept());
		}

		// The export is made and mailed by the server: the app sends the request and tells the user so.
		[Fact]
		public async Task ExportingTheSelectedIssuesAsCsvSendsTheRequestToTheServer()
		{
			var (setup, issues) = await IssueListOpened();
			var row = await IssueSaved(issues, await IssueStarted(setup, issues, "General"), "Handrail loose");
			// Export works on a multi-selection, so that mode is switched on first.
			await Tap(issues.EnableMultiSelectCommand);

			await Tap(issues.ExportCsvCommand);

			// The alert tells the user that the export was requested. Last?. lets the assert fail
			// cleanly if no alert was shown.
			Assert.Equal(LannoDor.Core.Strings.issue_export_details_title, setup.Alert.Last?.Title);
			Assert.False(issues.MultiSelectionActivated);
			// Reads the project's export requests back over the HttpClient registered in the
			// container, which is assumed to address the server, and parses the response as a JSON
			// array.
			var exports = System.Text.Json.Nodes.JsonNode.Parse(await Mvx.IoCProvider.Resolve<HttpClient>().GetStringAsync($"project/{row.IssueDetails.Project.Id}/exports"))!.AsArray();
			Assert.Contains(exports, e => (string)e!["MimeType"] == "text/csv");
		}

		// With a recent-changes filter, the export's date window still holds an issue changed today.
		[Fact]
		public async Task ExportingIssuesChangedTodaySendsAWindowThatHoldsToday()
		{
			var (setup, issues) = await IssueListOpened();
			var name = Guid.NewGuid().ToString("N")[..6];
			var row = await IssueSaved(issues, await IssueStarted(setup, issues, "General"), $"Skirting loose {name}");
			await Tap(issues.ShowListFiltersCommand);
			var filters = await Screen<IssuesListFilterViewModel>(setup);
			// The filter screen lists its recent-change options asynchronously, so the wait is for
			// the Today option to appear.
			var today = await Until(() => filters.IssueRecentChanges.FirstOrDefault(r => r.RecentChange == IssueRecentChange.Today), r => r != null);
			await Tap(filters.IssueRecentChangesSelectedCommand, today);
			// SearchQuery is set on the main thread, as a view would set it.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => issues.SearchQuery = name);
			// Exactly one row must be listed, and it must be this issue, so the export covers just
			// it.
			await Until(() => issues.Items.ToArray(), i => i.Length == 1 && i[0].IssueDetails.Id == row.IssueDetails.Id);
			await Tap(issues.EnableMultiSelectCommand);

			await Tap(issues.ExportCsvCommand);

			var exports = System.Text.Json.Nodes.JsonNode.Parse(await Mvx.IoCProvider.Resolve<HttpClient>().GetStringAsync($"project/{row.IssueDetails.Project.Id}/exports"))!.AsArray();
			// Picks out the export whose filter searched for this run's six characters. Single
			// fails if none matches or if more than one does.
			var window = exports.Select(e => e!["ContentDefinition"]?["Filters"]).Single(f => (string)f?["SearchString"] == name)!;
			var modified = (await Stored(row.IssueDetails, i => i != null)).LastModified;
			// The window's upper bound has to be later than the moment the server last changed the
			// issue, or the export would leave out an issue changed today.
			Assert.True(DateTimeOffset.Parse((string)window["DateRecentChangesBefore"]!) > modified);
		}
	}
}
