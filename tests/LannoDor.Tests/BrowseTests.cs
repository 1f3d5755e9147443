/*
 * Walks the browse screens end to end through the shared helpers: a test opens a folder by project
 * and folder names, taps commands with their arguments, waits for the screens the presenter shows
 * and polls view-model state until it settles. One test runs from a tag filter through revisions
 * and details into the viewer's revision compare; the other makes a drawing available offline,
 * syncs, then goes offline and reads the downloaded page from its archive.
 */
using System.Reactive.Linq;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using Xunit;
using static LannoDor.Tests.IssuesReportsWorkflowsTests;
using static LannoDor.Tests.ViewerTests;

namespace LannoDor.Tests
{
	// Browsing folders and documents (details, revisions, compare, tags, filters), project sync
	// and offline items, driven as a user's taps would drive them.
	[Collection("App")]
	public class BrowseTests
	{
		/// <summary>
		/// Item names in listing order, for Contains and SequenceEqual checks.
		/// </summary>
		private static string[] Names(FolderViewModel folder) => folder.Items.Select(i => i.GetName()).ToArray();

		[Fact]
		public async Task AFolderFiltersByTagAndADocumentShowsItsRevisionsDetailsAndComparesTwoRevisions()
		{
			var (setup, folder) = await OpenFolder("Harbour Office Tower", "Architecture");
			// Items load after the folder screen appears, so the test waits for a known name
			// before tapping.
			await Until(() => Names(folder).Contains("Specifications"));

			await Tap(folder.ViewRevisionsCommand, folder.Items.First(i => i.GetName() == "Specifications"));
			var revisions = await Screen<FileRevisionsViewModel>(setup);
			await Until(() => revisions.Revisions.Count == 2);
			// The two revisions are listed B before A, and each line ends with the same uploader
			// name.
			Assert.Equal(new[] { "B", "A" }, revisions.Revisions.Select(r => r.Document.RevisionName));
			Assert.All(revisions.Revisions, r => Assert.EndsWith("Ada Mason", r.UploadedDateAndBy));
			await Tap(revisions.CloseCommand);

			await Tap(folder.ShowPopoverFilter, null);
			var filter = await Screen<FilterViewModel>(setup);
			await Until(() => filter.Tags.Any(t => t.TagName == "Tender"));
			await Tap(filter.ItemSelected, filter.Tags.First(t => t.TagName == "Tender"));
			// The Tender tag narrows the listing to Specifications alone; clearing the filters
			// below brings Floor plans back.
			await Until(() => Names(folder).SequenceEqual(new[] { "Specifications" }));
			Assert.Equal(new[] { "Specifications" }, Names(folder));
			await Tap(filter.ClearAllFilters);
			await Until(() => Names(folder).Contains("Floor plans"));
			await Tap(filter.CloseCommand);

			await Tap(folder.ItemSelectedCommand, folder.Items.First(i => i.GetName() == "Floor plans"));
			// Waiting until the presenter has moved off the old folder keeps the next folder
			// lookup from returning it instead of the subfolder.
			await Until(() => setup.Presenter.Current != folder);
			folder = await Screen<FolderViewModel>(setup);
			await Until(() => Names(folder).Contains("Level 2"));
			await Tap(((DocumentItemViewModel)folder.Items.First(i => i.GetName() == "Level 2")).ShowDetailCommand, true);
			var details = await Screen<DocumentDetailViewModel>(setup);
			await Until(() => details.DocumentItemViewModel != null);
			Assert.Equal("B", details.DocumentItemViewModel.Document.RevisionName);

			await Tap(details.OpenInViewer);
			var viewer = await Screen<DocumentViewerViewModel>(setup);
			// Compare is tapped only once the document is loaded and the toggle command can
			// execute.
			await Until(() => viewer.Document != null && viewer.ToggleCompareSelection.CanExecute(null));
			// The tap's task is discarded rather than awaited, so the test goes on to the compare
			// screen without waiting for that task to finish.
			_ = Tap(viewer.ToggleCompareSelection);
			var compare = await Screen<CompareSelectionViewModel>(setup);
			await Until(() => compare.Items.Count == 2);
			// Of the two items, the one not on display is picked, so the comparer gets the shown
			// revision B on the left and A on the right.
			await Tap(compare.SelectItemCommand, compare.Items.OfType<CompareItemViewModel>().Single(i => !i.IsCurrentlyDisplayedRevision));
			await Tap(compare.CompareCommand);
			var comparer = await Screen<ComparerViewViewModel>(setup);
			await Until(() => comparer.RightDocument != null);
			Assert.Equal(("B", "A"), (comparer.LeftDocument.Document.RevisionName, comparer.RightDocument.Document.RevisionName));
		}

		[Fact]
		public async Task ADrawingMadeAvailableOfflineIsDownloadedListedKeptBySyncAndOpensOffline()
		{
			var (setup, folder) = await OpenFolder("Harbour Office Tower", "Architecture", "Floor plans");
			await Until(() => Names(folder).Contains("Level 1"));
			await Tap(folder.MakeItemAvailableOffline, folder.Items.First(i => i.GetName() == "Level 1"));
			var offline = await Screen<OfflineItemsViewModel>(setup);
			await Until(() => offline.Items.Any(i => i.GetName() == "Level 1" && i.IsDownloaded));
			Assert.True(offline.Items.Single(i => i.GetName() == "Level 1").IsDownloaded);

			await Tap(offline.SyncCommand);
			// Take(1) makes the awaited observable yield its first status, which must be a
			// completed sync of this folder's project with a sync date set.
			var status = await setup.Resolve<GlobalSyncService>().GetAndObserveSyncStatus(false).Take(1);
			Assert.Equal((folder.ProjectId, LannoDor.Core.Interfaces.SyncState.Completed), (status.ProjectId, status.State));
			Assert.NotNull(status.LastSyncDate);
			// The sync keeps the offline item downloaded.
			Assert.True(offline.Items.Single(i => i.GetName() == "Level 1").IsDownloaded);

			setup.Connectivity.IsOnline = false;
			var viewer = await OpenDocument(setup, folder, "Level 1");
			await Until(() => viewer.IsDownloaded);
			Assert.Contains("?entry=page_001_thumbnail.png", viewer.ImageUrl);
			using var page = LannoDor.Core.Helpers.ArchiveHelpers.GetStreamEntryInZip(viewer.ImageUrl);
			Assert.NotNull(page);
		}
	}
}
