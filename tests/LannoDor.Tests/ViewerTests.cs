using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Platform;
using Xunit;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	// The document viewer, measurements and takeoffs, the photos explorer and document export,
	// driven as a user's taps would drive them after signing in with the seeded user.
	[Collection("App")]
	public class ViewerTests
	{
		private static async Task Until(Func<bool> condition)
		{
			for (var i = 0; i < 600 && !condition(); i++)
			{
				await Task.Delay(100);
			}
		}

		// Signs in, opens the seeded project and walks its folders to the document "Level 1".
		internal static async Task<(Setup Setup, DocumentViewerViewModel Viewer)> OpenLevel1()
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
			await Until(() => home.Projects?.Any(p => p.Project.Name == "Harbour Office Tower") == true);
			var project = home.Projects!.First(p => p.Project.Name == "Harbour Office Tower");
			home.ProjectSelected.Execute(project);
			foreach (var name in new[] { "Architecture", "Floor plans", "Level 1" })
			{
				var folder = await setup.Presenter.WaitFor<FolderViewModel>(Wait);
				await Until(() => folder.Items.Any(i => i.GetName() == name));
				folder.ItemSelectedCommand.Execute(folder.Items.First(i => i.GetName() == name));
				if (name != "Level 1") await Until(() => setup.Presenter.Current != folder);
			}
			var viewer = Assert.IsType<DocumentViewerViewModel>(await setup.Presenter.WaitFor<DocumentViewerViewModel>(Wait));
			await Until(() => viewer.Document != null);
			return (setup, viewer);
		}

		[Fact]
		public async Task OpeningADocumentFromBrowseLoadsItInTheViewer()
		{
			var (_, viewer) = await OpenLevel1();

			Assert.Equal("Level 1", viewer.Document.Name);
		}

		[Fact]
		public async Task ALayerCreatedFromManageLayersJoinsTheDocumentsLayers()
		{
			var (setup, viewer) = await OpenLevel1();
			await Until(() => viewer.LayersReady);

			viewer.ToggleManageLayers.Execute(null);
			var layers = Assert.IsType<ManageLayersViewModel>(await setup.Presenter.WaitFor<ManageLayersViewModel>(Wait));
			setup.Alert.AnswerNext("Electrical");
			layers.CreateLayerCommand.Execute(null);

			var annotations = MvvmCross.Mvx.IoCProvider.Resolve<LannoDor.Core.Interfaces.IAnnotationService>();
			await Until(() => annotations.AllLayers.Any(l => l.Name == "Electrical"));
			Assert.Contains(annotations.AllLayers, l => l.Name == "Electrical");
		}
	}
}
