/*
 * Drives the app's screens through their view model commands, as a signed-in user's taps would,
 * and checks what each screen then lists. Each step runs a command, waits with Presenter.WaitFor
 * for the next screen, and then polls with Until until loading finishes. OpenFolder, OpenDocument,
 * OpenLevel1, Until and Wait come in through the static imports. The class runs in xUnit's "App"
 * collection, whose tests run one after another, which matters because they all resolve services
 * from the static Mvx.IoCProvider.
 */
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Favorites;
using LannoDor.Platform;
using MvvmCross;
using Xunit;
using static LannoDor.Tests.StartTests;
using static LannoDor.Tests.ViewerTests;

namespace LannoDor.Tests
{
	// Favorites and shared favorites, search (document names, sheet text) and the recently viewed
	// documents, driven as a user's taps would drive them after signing in with the seeded user.
	[Collection("App")]
	public class FavoritesAndSearchTests
	{
		[Fact]
		public async Task AFolderAddedToANewFavoriteIsListedUnderFavoritesAndBrowsed()
		{
			var (setup, root) = await OpenFolder("Harbour Office Tower");
			await Until(() => root.Items.Any(i => i.GetName() == "Architecture"));

			// The answer is queued before the command runs, so it is ready when the add flow asks;
			// it comes back below as the favorite's name.
			setup.Alert.AnswerNext("Site walk");
			root.AddItemToFavorite.Execute(root.Items.First(i => i.GetName() == "Architecture"));
			// WaitFor returns null when the time runs out, so Assert.IsType also fails the test on
			// a timeout.
			var add = Assert.IsType<AddToFavoriteViewModel>(await setup.Presenter.WaitFor<AddToFavoriteViewModel>(Wait));
			// The command only runs once a favorite shows as selected, that is, after the screen
			// has loaded.
			await Until(() => add.Favorites.Any(f => f.Selected));
			add.AddToFavorite.Execute(null);
			// The add screen has closed once the folder is on top again.
			await Until(() => setup.Presenter.Current == root);

			root.NavigationMenuViewModel.FavoritesCommand.Execute(null);
			var favorites = Assert.IsType<FavoritesViewModel>(await setup.Presenter.WaitFor<FavoritesViewModel>(Wait));
			await Until(() => favorites.Items.Any(f => f.Name == "Site walk"));
			favorites.ItemSelected.Execute(favorites.Items.First(f => f.Name == "Site walk"));
			var favorite = Assert.IsType<FolderViewModel>(await setup.Presenter.WaitFor<FolderViewModel>(Wait));
			await Until(() => favorite.Items.Any());

			// The favorite holds exactly the one folder that was added, nothing more.
			Assert.Equal(new[] { "Architecture" }, favorite.Items.Select(i => i.GetName()));
		}

		// A new favorite of the project, shared from the favorites list: the screen of users to share it with.
		private static async Task<(Setup, FolderViewModel, ManageSharedFavoritesViewModel, FavoritePermissionModel, SelectUsersForSharedFavoriteViewModel)> UsersToShareWith(string name)
		{
			var (setup, root) = await OpenFolder("Harbour Office Tower");
			await Until(() => root.Items.Any());
			// The favorite is created through the service, not the screens, so only the sharing is
			// driven by taps.
			await Mvx.IoCProvider.Resolve<IFavoriteService>().CreateFavorite(name, root.ProjectId);
			root.NavigationMenuViewModel.FavoritesCommand.Execute(null);
			var favorites = Assert.IsType<FavoritesViewModel>(await setup.Presenter.WaitFor<FavoritesViewModel>(Wait));
			await Until(() => favorites.Items.Any(f => f.Name == name));

			favorites.ShareFavoriteCommand.Execute(favorites.Items.First(f => f.Name == name));
			var manage = Assert.IsType<ManageSharedFavoritesViewModel>(await setup.Presenter.WaitFor<ManageSharedFavoritesViewModel>(Wait));
			// A selected permission shows that the screen has loaded the favorite's current
			// permission before Shared is picked.
			await Until(() => manage.SelectablePermissions.Any(p => p.Selected));
			var shared = manage.SelectablePermissions.First(p => p.Permission == FavoritePermission.Shared);
			manage.PermissionSelectedCommand.Execute(shared);
			var users = Assert.IsType<SelectUsersForSharedFavoriteViewModel>(await setup.Presenter.WaitFor<SelectUsersForSharedFavoriteViewModel>(Wait));
			// The manage screen and the Shared permission are returned so a caller can save and
			// check its user list.
			return (setup, root, manage, shared, users);
		}

		[Fact]
		public async Task AFavoriteSharedWithAUserIsStoredOnTheServerWithThatUser()
		{
			var (setup, root, manage, shared, users) = await UsersToShareWith("Handover");
			await Until(() => users.Users.Any(u => u.Email == "olli@example.com"));
			var olli = users.Users.First(u => u.Email == "olli@example.com").Id;
			users.ItemSelectedCommand.Execute(users.Users.First(u => u.Id == olli));
			// Picking the user adds its id to the Shared permission's users; the test waits for
			// that before closing.
			await Until(() => shared.Users.Contains(olli));
			users.CloseCommand.Execute(null);
			// Closing the user list returns to the manage screen, whose Save sends the favorite to
			// the server.
			await Until(() => setup.Presenter.Current == manage);
			manage.SaveCommand.Execute(null);

			var server = Mvx.IoCProvider.Resolve<FavoriteServiceClient>();
			Favorite stored = null;
			// Reads the server synchronously on each poll; the assignment keeps the last favorite
			// read, and a null Payload just means not yet.
			await Until(() => (stored = server.SyncDownFavorites(root.ProjectId).GetAwaiter().GetResult().Payload?.FavoriteDtos.FirstOrDefault(f => f.Name == "Handover"))?.Users.Contains(olli) == true);
			// The stored favorite has exactly the one chosen user.
			Assert.Equal(new[] { olli }, stored?.Users);
		}

		[Fact]
		public async Task ANameTypedWhileTheUsersToShareWithLoadNarrowsTheListOnceLoaded()
		{
			var (_, _, _, _, users) = await UsersToShareWith("Snagging");

			// The query is set while loading is still running; awaiting InitializeTask then checks
			// that the filter applies to the loaded list, which the assertion expects to be empty.
			users.SearchQuery = "Bob";
			await users.InitializeTask;

			Assert.Empty(users.Users);
		}

		[Fact]
		public async Task SearchingAWordOfADocumentsNameListsOnlyTheDocumentsItNames()
		{
			var (_, folder) = await OpenFolder("Harbour Office Tower", "Architecture", "Floor plans");
			await Until(() => folder.Items.Any(i => i.GetName() == "Level 1"));

			folder.SearchQuery = "2";
			// The wait covers both conditions, so the list has settled on the filtered result
			// before the assertions.
			await Until(() => folder.Items.Any(i => i.GetName() == "Level 2") && folder.Items.All(i => i.GetName() != "Level 1"));

			Assert.Contains(folder.Items, i => i.GetName() == "Level 2");
			Assert.DoesNotContain(folder.Items, i => i.GetName() == "Level 1");
		}

		[Fact]
		public async Task AWordOfADocumentsSheetTextFindsItAndItsViewerShowsTheWord()
		{
			var (setup, root) = await OpenFolder("Riverside School");
			await Until(() => root.Items.Any());
			var structure = root.Items.OfType<FolderItemViewModel>().First().Folder;
			var documents = Mvx.IoCProvider.Resolve<IDocumentService>();
			// Polls until some document of the first folder has its text saved, since the
			// sheet-text search only finds saved text.
			await Until(() => documents.GetFolderDocuments(root.ProjectId, structure.Id).GetAwaiter().GetResult().Any(d => d.IsTextSaved));

			// The query is set on the folder before the document opens, so the viewer gets the
			// word to search its text for.
			root.SearchQuery = "footing";
			var viewer = await OpenDocument(setup, root, "Foundation plan");
			await Until(() => viewer.SearchResults?.Any() == true);

			Assert.Equal(new[] { "FOOTING" }, viewer.SearchResults.Select(r => r.Text));
		}

		[Fact]
		public async Task AnOpenedDocumentIsAmongTheRecentlyViewedOfItsProject()
		{
			var (setup, viewer) = await OpenLevel1();
			var browse = Mvx.IoCProvider.Resolve<IProjectBrowseService>();
			await Until(() => browse.GetRecentlyViewed(viewer.Document.ProjectId).GetAwaiter().GetResult().Any());

			// The home screen is still on the stack under the viewer; picking the project there
			// opens its root folder again.
			var home = setup.Presenter.Stack.OfType<LannoDor.Core.ViewModels.HomeViewModel>().First();
			home.ProjectSelected.Execute(home.Projects!.First(p => p.Project.Id == viewer.Document.ProjectId));
			var root = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
			await Until(() => root.RecentDocumentsViewModel.RecentlyViewedDocuments.Any());

			// Only the one opened document is listed as recently viewed.
			Assert.Equal(new[] { viewer.Document.Id }, root.RecentDocumentsViewModel.RecentlyViewedDocuments.Select(d => d.Document.Id));
		}
	}
}
