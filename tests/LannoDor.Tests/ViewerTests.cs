/*
 * Holds the waiting and navigation helpers that other test classes reuse, then tests the document
 * viewer's layers, shapes, undo and redo, hyperlinks, stamps, smartlinks, parsed links and tiles.
 * Each test signs in on a fresh data folder, walks the presenter's screens by executing their
 * commands, and hands touches to IAnnotationService on the main thread. Results are checked in the
 * annotation service, the user database and, through IDocumentServiceClient, on the server. Waits
 * poll because loads and uploads finish later, and services are resolved again from the MvvmCross
 * container after a second sign-in.
 */
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Platform;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using MvvmCross;
using MvvmCross.Base;
using Point = LannoDor.Client.Entities.Annotations.Point;
using Xunit;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// The document viewer, measurements and takeoffs, the photos explorer and document export,
	// driven as a user's taps would drive them after signing in with the seeded user.
	[Collection("App")]
	public class ViewerTests
	{
		/// <summary>
		/// Polls every 100 ms up to 600 times, about a minute, and then returns without failing. A
		/// caller that must not go on asserts afterwards.
		/// </summary>
		internal static async Task Until(Func<bool> condition)
		{
			// A list that the main thread is changing may throw while it is read: not yet.
			bool Met() { try { return condition(); } catch (Exception e) when (e is InvalidOperationException or ArgumentException) { return false; } }
			for (var i = 0; i < 600 && !Met(); i++)
			{
				await Task.Delay(100);
			}
		}

		/// <summary>
		/// Works like Until but awaits the condition. It catches nothing, so a failing server call
		/// fails the test at once.
		/// </summary>
		internal static async Task UntilAsync(Func<Task<bool>> condition)
		{
			for (var i = 0; i < 600 && !await condition(); i++)
			{
				await Task.Delay(100);
			}
		}

		// Signs in and opens the seeded project of that name at its root folder.
		internal static async Task<(Setup Setup, HomeViewModel Home)> OpenProject(string name = "Harbour Office Tower")
		{
			// A new data folder gives each test its own empty local store.
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
			// Projects is null until the list loads, hence the == true.
			await Until(() => home.Projects?.Any(p => p.Project.Name == name) == true);
			// Only the tap happens here; the caller waits for the folder screen it opens.
			home.ProjectSelected.Execute(home.Projects!.First(p => p.Project.Name == name));
			return (setup, home);
		}

		// Signs in, opens the project and walks its folders down the path.
		internal static async Task<(Setup Setup, FolderViewModel Folder)> OpenFolder(string project, params string[] path)
		{
			var (setup, _) = await OpenProject(project);
			// The project's root folder screen.
			var folder = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
			foreach (var name in path)
			{
				await Until(() => folder.Items.Any(i => i.GetName() == name));
				folder.ItemSelectedCommand.Execute(folder.Items.First(i => i.GetName() == name));
				// Waiting for the presenter to leave this folder first keeps the wait below from
				// returning the parent, which is a FolderViewModel too.
				await Until(() => setup.Presenter.Current != folder);
				folder = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
			}
			return (setup, folder);
		}

		// Opens the document from the folder it is listed in, as a tap on it does.
		internal static async Task<DocumentViewerViewModel> OpenDocument(Setup setup, FolderViewModel folder, string name)
		{
			// Items load asynchronously, so the name is waited for before the tap.
			await Until(() => folder.Items.Any(i => i.GetName() == name));
			folder.ItemSelectedCommand.Execute(folder.Items.First(i => i.GetName() == name));
			var viewer = Assert.IsType<DocumentViewerViewModel>(await setup.Presenter.WaitFor<DocumentViewerViewModel>(Wait));
			// Loaded once its page is shown, after the document's own calibration is applied.
			await Until(() => viewer.Document != null && viewer.ImageUrl != null);
			return viewer;
		}

		// Signs in, opens the seeded project and walks its folders to the document "Level 1".
		internal static async Task<(Setup Setup, DocumentViewerViewModel Viewer)> OpenLevel1()
		{
			var (setup, folder) = await OpenFolder("Harbour Office Tower", "Architecture", "Floor plans");
			return (setup, await OpenDocument(setup, folder, "Level 1"));
		}

		[Fact]
		public async Task OpeningADocumentFromBrowseLoadsItInTheViewer()
		{
			var (_, viewer) = await OpenLevel1();

			Assert.Equal("Level 1", viewer.Document.Name);
		}

		[Fact]
		public async Task ALayerCreatedFromManageLayersIsStoredAndThereAfterAFreshStart()
		{
			var (setup, viewer) = await OpenLevel1();
			// Manage layers is opened only once the layers are bound and its toggle can run.
			await Until(() => viewer.LayersReady && viewer.ToggleManageLayers.CanExecute(null));

			viewer.ToggleManageLayers.Execute(null);
			var layers = Assert.IsType<ManageLayersViewModel>(await setup.Presenter.WaitFor<ManageLayersViewModel>(Wait));
			// The next prompt is answered with "Electrical", which becomes the new layer's name.
			setup.Alert.AnswerNext("Electrical");
			await setup.MainThread.ExecuteOnMainThreadAsync(() => layers.CreateLayerCommand.Execute(null));

			var annotations = MvvmCross.Mvx.IoCProvider.Resolve<LannoDor.Core.Interfaces.IAnnotationService>();
			await Until(() => annotations.AllLayers.Any(l => l.Name == "Electrical"));
			// ToArray takes a snapshot, because the main thread may still be changing AllLayers.
			Assert.Contains(annotations.AllLayers.ToArray(), l => l.Name == "Electrical");
			// Stored in the user database, where a fresh start without a network finds it.
			async Task<bool> Stored() => (await (await (await Mvx.IoCProvider.Resolve<LannoDor.Database.IDatabaseService>()
				.GetUserDatabase(Mvx.IoCProvider.Resolve<IAccountService>().Account)).GetRepository<Layer>()).List(l => l.Name == "Electrical")).Any();
			await UntilAsync(Stored);
			// Leaving the edit mode of Manage layers pushes the edits up, or joins an upload that is
			// already running, whose changes are sent the next time.
			async Task<bool> OnServer() => (await Mvx.IoCProvider.Resolve<IDocumentServiceClient>().GetLayersForDocument(viewer.Document.Id, null))
				.Payload?.Layers.Any(l => l.Name == "Electrical") == true;
			// Each poll enters and leaves edit mode, which pushes the edits, until the server
			// lists the layer.
			await UntilAsync(async () =>
			{
				await setup.MainThread.ExecuteOnMainThreadAsync(() => { layers.ToggleEditCommand.Execute(null); layers.ToggleEditCommand.Execute(null); });
				return await OnServer();
			});
			Assert.True(await OnServer());
			// A second Setup on the same data folder, offline, must land on Home without signing
			// in and still find the layer.
			var again = new Setup(setup.DataFolder);
			again.Connectivity.IsOnline = false;
			Assert.IsType<HomeViewModel>(await again.Start());
			// Stored resolves the database service again each time it is called, so this reads the
			// new start's database.
			Assert.True(await Stored());
		}
	
		// Once the document's layers are bound, picks the rectangle in the shape tool's popover and
		// drags it across the page; the view hands touches on from the main thread, where the new one is read.
		private static async Task<AnnotationViewModel> DrawRectangle(Setup setup, DocumentViewerViewModel viewer, IAnnotationService annotations)
		{
			// A shape can be chosen only once the layers are bound and the shape toggle can run.
			await Until(() => viewer.LayersReady && viewer.ToggleSelectShape.CanExecute(null));
			viewer.ToggleSelectShape.Execute(null);
			var shapes = Assert.IsType<SelectShapeViewModel>(await setup.Presenter.WaitFor<SelectShapeViewModel>(Wait));
			AnnotationViewModel? drawn = null;
			await Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() =>
			{
				// All of this runs in one main-thread dispatch, so nothing else changes between
				// the snapshot and the read. The new rectangle is the one missing from the
				// snapshot.
				var before = annotations.AllAnnotations.ToList();
				shapes.ShapeSelected.Execute(AnnotationType.Rectangle);
				// Drags from (400, 300) to (900, 700), with the Move at (700, 600) as an
				// intermediate point.
				annotations.ReceiveTouch(new Point(400, 300), TouchState.Start);
				annotations.ReceiveTouch(new Point(700, 600), TouchState.Move);
				annotations.ReceiveTouch(new Point(900, 700), TouchState.End);
				// Single throws if the drag made no rectangle or more than one.
				drawn = annotations.AllAnnotations.Single(a => a.AnnotationType == AnnotationType.Rectangle && !before.Contains(a));
			});
			return drawn!;
		}

		private static async Task<bool> StoredOnServer(Guid documentId, Guid annotationId)
		{
			// Asks the server for the document's layers. A missing payload or annotation list
			// counts as not stored.
			var layers = await Mvx.IoCProvider.Resolve<IDocumentServiceClient>().GetLayersForDocument(documentId, null);
			return layers.Payload?.Annotations?.Any(a => a.Id == annotationId) == true;
		}

		[Fact]
		public async Task ARectangleDrawnWithTheShapeToolIsDrawnAndSyncedUp()
		{
			var (setup, viewer) = await OpenLevel1();
			var annotations = Mvx.IoCProvider.Resolve<IAnnotationService>();

			var rectangle = await DrawRectangle(setup, viewer, annotations);

			// The registered IAnnotationManager is an AnnotationManager that records its calls as
			// text. A Draw call starting with the rectangle's id shows it was drawn.
			var manager = Assert.IsType<AnnotationManager>(Mvx.IoCProvider.Resolve<IAnnotationManager>());
			Assert.Contains(manager.Calls.ToList(), c => c.StartsWith($"Draw({rectangle.Id}"));
			await UntilAsync(() => StoredOnServer(viewer.Document.Id, rectangle.Id));
			Assert.True(await StoredOnServer(viewer.Document.Id, rectangle.Id));
		}
	
		[Fact]
		public async Task UndoTakesADrawnRectangleAwayFromThePageAndTheServerAndRedoPutsItBack()
		{
			var (setup, viewer) = await OpenLevel1();
			var annotations = Mvx.IoCProvider.Resolve<IAnnotationService>();
			var rectangle = await DrawRectangle(setup, viewer, annotations);
			await UntilAsync(() => StoredOnServer(viewer.Document.Id, rectangle.Id));
			// CanUndo is waited for before undoing.
			await Until(() => viewer.CanUndo);

			// Undo is awaited, so the rectangle is already gone locally when the asserts run. Its
			// removal from the server is polled for.
			await viewer.UndoCommand.ExecuteAsync();

			Assert.DoesNotContain(annotations.AllAnnotations, a => a.Id == rectangle.Id);
			Assert.True(viewer.CanRedo);
			await UntilAsync(async () => !await StoredOnServer(viewer.Document.Id, rectangle.Id));
			Assert.False(await StoredOnServer(viewer.Document.Id, rectangle.Id));

			// Redo is awaited and brings the same id back into AllAnnotations.
			await viewer.RedoCommand.ExecuteAsync();
			Assert.Contains(annotations.AllAnnotations, a => a.Id == rectangle.Id);
			// The next shape drawn syncs up, and sends the redone rectangle with it.
			await DrawRectangle(setup, viewer, annotations);
			await UntilAsync(() => StoredOnServer(viewer.Document.Id, rectangle.Id));
			Assert.True(await StoredOnServer(viewer.Document.Id, rectangle.Id));
			// A fresh start on another device shows it again.
			var (_, again) = await OpenLevel1();
			var shown = Mvx.IoCProvider.Resolve<IAnnotationService>();
			// IAnnotationService is resolved again after the second sign-in, and the rectangle
			// must come down from the server into it.
			await Until(() => again.LayersReady && shown.AllAnnotations.Any(a => a.Id == rectangle.Id));
			Assert.Contains(shown.AllAnnotations, a => a.Id == rectangle.Id);
		}
	
		[Fact]
		public async Task AHyperlinkDrawnToLevel2IsStoredAndFollowingItOpensLevel2()
		{
			var (setup, viewer) = await OpenLevel1();
			var annotations = Mvx.IoCProvider.Resolve<IAnnotationService>();
			await Until(() => viewer.LayersReady && viewer.Hyperlink.CanExecute(null));
			// In hyperlink mode, the drag that follows marks the link's area. PositiveCommand then
			// confirms it and opens the document picker.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.Hyperlink.Execute(null));
			await Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() =>
			{
				annotations.ReceiveTouch(new Point(400, 300), TouchState.Start);
				annotations.ReceiveTouch(new Point(900, 700), TouchState.Move);
				annotations.ReceiveTouch(new Point(900, 700), TouchState.End);
			});
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.PositiveCommand.Execute(null));
			// Picking each folder opens a new picker screen, so the loop waits for the presenter
			// to move on. Picking the document itself stays on the same picker.
			foreach (var name in new[] { "Architecture", "Floor plans", "Level 2" })
			{
				var picker = Assert.IsType<CreateHyperlinkViewModel>(await setup.Presenter.WaitFor<CreateHyperlinkViewModel>(Wait));
				await Until(() => picker.Items.Any(i => i.GetName() == name));
				picker.DocumentSelected.Execute(picker.Items.First(i => i.GetName() == name));
				if (name != "Level 2") await Until(() => setup.Presenter.Current != picker);
			}
			var create = Assert.IsType<CreateHyperlinkViewModel>(setup.Presenter.Current);
			// SelectedDocument is set asynchronously after the pick.
			await Until(() => create.SelectedDocument?.Name == "Level 2");
			create.Create.Execute(null);

			await Until(() => annotations.AllAnnotations.Any(a => a.AnnotationType == AnnotationType.Hyperlink));
			var link = annotations.AllAnnotations.Single(a => a.AnnotationType == AnnotationType.Hyperlink);
			Assert.Equal("Level 2", link.HyperlinkInfo.TargetDocumentName);
			await UntilAsync(() => StoredOnServer(viewer.Document.Id, link.Id));
			Assert.True(await StoredOnServer(viewer.Document.Id, link.Id));

			// Following the link changes this viewer's Document to Level 2.
			viewer.ShowHyperlinkPopup.Execute(link);
			var popup = Assert.IsType<HyperlinkPopupViewModel>(await setup.Presenter.WaitFor<HyperlinkPopupViewModel>(Wait));
			await Until(() => popup.NavigateToHyperlink.CanExecute(null) && popup.DocumentItemViewModel != null);
			popup.NavigateToHyperlink.Execute(null);
			await Until(() => viewer.Document?.Name == "Level 2");
			Assert.Equal("Level 2", viewer.Document.Name);

			// The next hyperlink starts with no target document, not with the last one's.
			await Until(() => viewer.LayersReady && viewer.Hyperlink.CanExecute(null));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.Hyperlink.Execute(null));
			await Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() =>
			{
				annotations.ReceiveTouch(new Point(400, 300), TouchState.Start);
				annotations.ReceiveTouch(new Point(900, 700), TouchState.Move);
				annotations.ReceiveTouch(new Point(900, 700), TouchState.End);
			});
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.PositiveCommand.Execute(null));
			var next = Assert.IsType<CreateHyperlinkViewModel>(await setup.Presenter.WaitFor<CreateHyperlinkViewModel>(Wait));
			await Until(() => next.Items.Any());
			Assert.Null(next.SelectedDocument);
		}
	
		[Fact]
		public async Task ADefaultStampPickedFromTheStampListIsPlacedAndSyncedUp()
		{
			var (setup, viewer) = await OpenLevel1();
			var annotations = Mvx.IoCProvider.Resolve<IAnnotationService>();
			// A stamp can be chosen once the layers are bound and the stamp toggle can run.
			await Until(() => viewer.LayersReady && viewer.ToggleSelectStampCommand.CanExecute(null));

			viewer.ToggleSelectStampCommand.Execute(null);
			var menu = Assert.IsType<SelectStampViewModel>(await setup.Presenter.WaitFor<SelectStampViewModel>(Wait));
			menu.StampListCommand.Execute(null);
			var list = Assert.IsType<StampListViewModel>(await setup.Presenter.WaitFor<StampListViewModel>(Wait));
			await Until(() => list.DefaultStamps.Any());
			// Picking a default stamp places it on the page with no touch.
			list.SelectDefaultStampCommand.Execute(list.DefaultStamps.First());

			await Until(() => annotations.AllAnnotations.Any(a => a.AnnotationType == AnnotationType.Stamp));
			var stamp = annotations.AllAnnotations.Single(a => a.AnnotationType == AnnotationType.Stamp);
			// The stamp's upload is polled until the server lists its id.
			await UntilAsync(() => StoredOnServer(viewer.Document.Id, stamp.Id));
			Assert.True(await StoredOnServer(viewer.Document.Id, stamp.Id));
		}
	
		[Fact]
		public async Task ASmartlinkPlacedOnLevel1ToLevel2IsStoredOnTheServer()
		{
			var (setup, viewer) = await OpenLevel1();
			// Also waits for CanEditSmartLinks before opening the options.
			await Until(() => viewer.LayersReady && viewer.ToggleSelectSmartLinkOption.CanExecute(null) && viewer.CanEditSmartLinks);

			viewer.ToggleSelectSmartLinkOption.Execute(null);
			var options = Assert.IsType<SelectSmartLinkOptionViewModel>(await setup.Presenter.WaitFor<SelectSmartLinkOptionViewModel>(Wait));
			await Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>().ExecuteOnMainThreadAsync(() => options.ToggleAddSmartLink.Execute());
			// The toggle ran synchronously on the main thread, so create mode is already on here.
			Assert.True(viewer.InCreateSmartLinkMode);
			// Confirming in create mode opens the screen where the target document is chosen.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.PositiveCommand.Execute(null));
			var create = Assert.IsType<CreateSmartLinkViewModel>(await setup.Presenter.WaitFor<CreateSmartLinkViewModel>(Wait));
			await Until(() => create.Documents.Any(d => d.Document.Name == "Level 2"));
			create.DocumentSelected.Execute(create.Documents.First(d => d.Document.Name == "Level 2"));
			create.Create.Execute(null);

			var client = Mvx.IoCProvider.Resolve<IDocumentServiceClient>();
			// Reads the document's smartlinks from the server. The one created must be there with
			// Level 2 as its text.
			async Task<bool> Stored() => (await client.GetSmartlinksForDocument(viewer.Document.Id, null, null)).Payload?.Hyperlinks?
				.Any(l => l.Id == create.Hyperlink.Id && l.Text == "Level 2") == true;
			await UntilAsync(Stored);
			Assert.True(await Stored());
		}
	
		[Fact]
		public async Task Level2sParsedLinksAreStoredAndShownAsCalloutsAndFollowingOneOpensItsTarget()
		{
			var (setup, folder) = await OpenFolder("Harbour Office Tower", "Architecture", "Floor plans");
			var viewer = await OpenDocument(setup, folder, "Level 2");

			// Level 2's three parsed links become HyperlinkViewModels, and hidden ones are left
			// out of the count.
			await Until(() => viewer.HyperlinkViewModels.Count(h => !h.Hidden) == 3);
			// Both sides are sorted, so the order in which the links are parsed doesn't matter.
			Assert.Equal(new[] { "Level 1", "level-1.pdf", "https://example.com/harbour-office-tower" }.Order(), viewer.HyperlinkViewModels.Where(h => !h.Hidden).Select(h => h.Hyperlink.RawText).Order());
			var db = await Mvx.IoCProvider.Resolve<LannoDor.Database.IDatabaseService>().GetUserDatabase(Mvx.IoCProvider.Resolve<IAccountService>().Account);
			Assert.Equal(3, (await (await db.GetRepository<Hyperlink>()).List(h => h.DocumentId == viewer.Document.Id)).Count);
			// The document row's IsHyperlinkSaved flag must be set once its parsed links are
			// stored.
			Assert.True((await (await db.GetRepository<Document>()).Get(viewer.Document.Id)).IsHyperlinkSaved);

			// The link whose raw text is Level 1 is followed from its popup, back to Level 1 in
			// the same viewer.
			viewer.ShowSmartLinkPopup.Execute(viewer.HyperlinkViewModels.First(h => h.Hyperlink.RawText == "Level 1"));
			var popup = Assert.IsType<HyperlinkPopupViewModel>(await setup.Presenter.WaitFor<HyperlinkPopupViewModel>(Wait));
			await Until(() => popup.NavigateToHyperlink.CanExecute(null) && popup.DocumentItemViewModel != null);
			popup.NavigateToHyperlink.Execute(null);
			await Until(() => viewer.Document?.Name == "Level 1");
			Assert.Equal("Level 1", viewer.Document.Name);
		}

		/// <summary>
		/// Container and folder names for the project and the Level 1 document, used to build the
		/// blob paths below.
		/// </summary>
		private const string HarbourOfficeTower = "c3d4e5f6-a7b8-4933-8c1d-2e3f4a5b6c7d", Level1 = "b8c9d0e1-f2a3-4e88-9b6c-7d8e9f0a1b2c";
		/// <summary>
		/// Short byte content written as both the thumbnail and the tile, and compared byte for
		/// byte after download.
		/// </summary>
		private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

		// Stores what the backend's processing of Level 1 puts beside it in the project's container
		// (blob storage: azurite at 127.0.0.1:10000, as .ci/run starts it): its page thumbnail, which
		// the viewer loads first, and the given file.
		private static async Task StoreProcessedFilesOfLevel1(string path, byte[] content)
		{
			// Blobs builds its URLs against this storage account endpoint.
			var blobs = new LannoDor.ApiServer.Blobs("http://127.0.0.1:10000/devstoreaccount1");
			foreach (var (name, data) in new[] { ("page_001_thumbnail.png", Png), (path, content) })
			{
				// Each blob name is the document's folder plus the file name. write: true asks for
				// a URL the upload may write through.
				var url = await blobs.BlobUrl($"content-{HarbourOfficeTower}", $"{Level1}/{name}", write: true);
				// overwrite: true replaces a blob already there instead of failing.
				await new Azure.Storage.Blobs.BlobClient(new Uri(url)).UploadAsync(BinaryData.FromBytes(data), overwrite: true);
			}
		}

		[Fact]
		public async Task ATileOfLevel1IsFetchedFromTheProjectsBlobStorage()
		{
			// The tile is stored before sign-in, so it is in storage when the viewer asks for it.
			await StoreProcessedFilesOfLevel1("1/tile_001_000_000.png", Png);
			var (_, viewer) = await OpenLevel1();
			await Until(() => viewer.Tiles != null);
			// The tile at horizontal and vertical index 0, which must be listed exactly once.
			var tile = Assert.Single(viewer.Tiles.Tiles, t => t.HorizontalIndex == 0 && t.VerticalIndex == 0);

			// The download cache fetches the tile by its URL and returns the path of its local
			// file.
			var file = await Mvx.IoCProvider.Resolve<ILannoDorFileDownloadCache>().GetOrDownloadTile(tile.ImageUrl);

			Assert.Equal(Png, File.ReadAllBytes(file));
		}
	}
}
