using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Platform;
using Xunit;
using Xunit.Abstractions;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// Browsing folders and documents (details, revisions, compare, tags, filters), project sync
	// and offline items, driven as a user's taps would drive them.
	[Collection("App")]
	public class BrowseTests
	{
		private readonly ITestOutputHelper _out;
		public BrowseTests(ITestOutputHelper o) { _out = o; }

		private static async Task Until(Func<bool> condition)
		{
			for (var i = 0; i < 600 && !condition(); i++)
			{
				await Task.Delay(100);
			}
		}

		private static async Task<(Setup Setup, FolderViewModel Folder)> OpenFolder(params string[] path)
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
			await Until(() => home.Projects?.Any(p => p.Project.Name == "Harbour Office Tower") == true);
			home.ProjectSelected.Execute(home.Projects!.First(p => p.Project.Name == "Harbour Office Tower"));
			var folder = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
			foreach (var name in path)
			{
				await Until(() => folder.Items.Any(i => i.GetName() == name));
				folder.ItemSelectedCommand.Execute(folder.Items.First(i => i.GetName() == name));
				await Until(() => setup.Presenter.Current != folder);
				folder = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
			}
			return (setup, folder);
		}

		[Fact]
		public async Task Explore()
		{
			var (setup, folder) = await OpenFolder("Architecture");
			await Until(() => folder.Items.Any(i => i.GetName() == "Specifications"));
			_out.WriteLine("items: " + string.Join(", ", folder.Items.Select(i => i.GetName())));

			var ps = setup.Resolve<LannoDor.Core.Services.ProjectService>();
			_out.WriteLine("db tags: " + string.Join(",", await ps.GetTagsOrderedByName(folder.ProjectId, null)));
			var client = setup.Resolve<LannoDor.Client.Interfaces.IProjectServiceClient>();
			var docs = await client.GetProjectDocuments(folder.ProjectId, null, null, null);
			_out.WriteLine("server docs: " + string.Join(",", docs.Payload.Data.Select(d => d.Name + "[" + string.Join("/", d.Tags) + "]")));
			folder.ShowPopoverFilter.Execute(null);
			var filter = await setup.Presenter.WaitFor<FilterViewModel>(Wait);
			_out.WriteLine("filter: " + filter?.GetType());
			for (var k = 0; k < 50 && !filter.Tags.Any(); k++) await Task.Delay(100);
			_out.WriteLine("tags: " + string.Join(", ", filter.Tags.Select(t => t.TagName)) + " versions: " + filter.Versions.Count);
			if (filter.Tags.Any())
			{
				filter.ItemSelected.Execute(filter.Tags.First());
				await Until(() => !folder.Items.Any(i => i.GetName() == "Floor plans"));
				_out.WriteLine("filtered items: " + string.Join(", ", folder.Items.Select(i => i.GetName())));
				filter.ClearAllFilters.Execute(null);
				await Until(() => folder.Items.Any(i => i.GetName() == "Floor plans"));
				_out.WriteLine("cleared items: " + string.Join(", ", folder.Items.Select(i => i.GetName())));
			}
			await setup.Presenter.Close(filter);

			var specs = folder.Items.First(i => i.GetName() == "Specifications");
			folder.ViewRevisionsCommand.Execute(specs);
			var revisions = await setup.Presenter.WaitFor<FileRevisionsViewModel>(Wait);
			_out.WriteLine("revisions vm: " + setup.Presenter.Current?.GetType());
			if (revisions != null)
			{
				await Until(() => revisions.Revisions.Count >= 2);
				_out.WriteLine("revisions: " + string.Join(", ", revisions.Revisions.Select(r => r.RevisionName + " " + r.UploadedDateAndBy)) + " / " + revisions.RevisionsCountText);
				await setup.Presenter.Close(revisions);
			}

			folder.ItemSelectedCommand.Execute(folder.Items.First(i => i.GetName() == "Floor plans"));
			await Until(() => setup.Presenter.Current != folder);
			folder = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
			await Until(() => folder.Items.Any(i => i.GetName() == "Level 2"));
			var level1 = (DocumentItemViewModel)folder.Items.First(i => i.GetName() == "Level 2");
			level1.ShowDetailCommand.Execute(true);
			var details = await setup.Presenter.WaitFor<DocumentDetailViewModel>(Wait);
			_out.WriteLine("details vm: " + setup.Presenter.Current?.GetType());
			await Until(() => details?.DocumentItemViewModel != null);
			_out.WriteLine("details: " + details?.DocumentItemViewModel?.Document?.Name);
			details.OpenInViewer.Execute(null);
			var viewer = await setup.Presenter.WaitFor<DocumentViewerViewModel>(Wait);
			await Until(() => viewer.Document != null);
			_out.WriteLine("viewer: " + viewer.Document?.Name);
			await Until(() => viewer.ToggleCompareSelection.CanExecute(null));
			_out.WriteLine("can compare: " + viewer.ToggleCompareSelection.CanExecute(null));
			viewer.ToggleCompareSelection.Execute(null);
			var compare = await setup.Presenter.WaitFor<CompareSelectionViewModel>(Wait);
			_out.WriteLine("compare vm: " + setup.Presenter.Current?.GetType());
			await Until(() => compare.Items.Any());
			_out.WriteLine("compare items: " + string.Join(", ", compare.Items.Select(i => i.GetType().Name + ":" + ((SelectableDownloadableItemViewModel)i).RevisionName)));
			var older = compare.Items.OfType<CompareItemViewModel>().First(i => !i.IsCurrentlyDisplayedRevision);
			compare.SelectItemCommand.Execute(older);
			await Until(() => compare.CompareCommand.CanExecute(null));
			_out.WriteLine("selected: " + compare.SelectedDocument?.RevisionName + " can: " + compare.CompareCommand.CanExecute(null));
			compare.CompareCommand.Execute(null);
			await Task.Delay(3000);
			_out.WriteLine("shown: " + string.Join(", ", setup.Presenter.Shown.Select(v => v.GetType().Name)));
			_out.WriteLine("closed: " + string.Join(", ", setup.Presenter.Closed.Select(v => v.GetType().Name)));
			_out.WriteLine("stack: " + string.Join(", ", setup.Presenter.Stack.Select(v => v.GetType().Name)));
			var comparer = await setup.Presenter.WaitFor<ComparerViewViewModel>(TimeSpan.FromSeconds(5));
			_out.WriteLine("comparer: " + setup.Presenter.Current?.GetType());
			if (comparer != null) await Until(() => comparer?.RightDocument != null);
			_out.WriteLine("comparer: " + comparer?.LeftDocument?.Document.RevisionName + " vs " + comparer?.RightDocument?.Document.RevisionName);
		}

		[Fact]
		public async Task ExploreOffline()
		{
			var (setup, folder) = await OpenFolder("Architecture");
			await Until(() => folder.Items.Any(i => i.GetName() == "Specifications"));
			var specs = (DocumentItemViewModel)folder.Items.First(i => i.GetName() == "Specifications");
			var url = await new LannoDor.ApiServer.Blobs("http://127.0.0.1:10000/devstoreaccount1").BlobUrl(LannoDor.ApiServer.Blobs.ProjectContainer(folder.ProjectId), $"{specs.Document.Id}/original.docx", write: true);
			using (var put = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(new byte[] { 80, 75, 3, 4 }) })
			{
				put.Headers.Add("x-ms-blob-type", "BlockBlob");
				_out.WriteLine("put: " + (await new HttpClient().SendAsync(put)).StatusCode);
			}
			await setup.MainThread.ExecuteOnMainThreadAsync(() => folder.MakeItemAvailableOffline.Execute(specs));
			var offline = await setup.Presenter.WaitFor<OfflineItemsViewModel>(Wait);
			_out.WriteLine("offline vm: " + setup.Presenter.Current?.GetType());
			foreach (var a in setup.Alert.Shown) _out.WriteLine($"alert: {a.Title} / {a.Message}");
			if (offline != null)
			{
				await Until(() => offline.Items.Any());
				_out.WriteLine("offline items: " + string.Join(", ", offline.Items.Select(i => i.GetName() + " downloaded=" + i.IsDownloaded + " processing=" + i.IsProcessing + " failed=" + i.HasFailed + " st=" + i.OfflineItem.Status)));
				for (var k = 0; k < 100 && !offline.Items.Any(i => i.IsDownloaded); k++) await Task.Delay(100);
				var pds = (PlatformDownloadService)setup.Resolve<LannoDor.Core.PlatformIntegrations.IPlatformDownloadService>();
				_out.WriteLine("downloaded: " + pds.Downloaded.Count);
				var si = await setup.Resolve<LannoDor.Core.Services.ProjectService>().GetStorageInfo(folder.ProjectId);
				_out.WriteLine("url: " + LannoDor.Core.Extensions.DocumentExtensions.GetOriginalStorageFileUrl(specs.Document, si));
				_out.WriteLine("offline items: " + string.Join(", ", offline.Items.Select(i => i.GetName() + " downloaded=" + i.IsDownloaded + " processing=" + i.IsProcessing + " failed=" + i.HasFailed + " st=" + i.OfflineItem.Status)));
			}
		}
	}
}
