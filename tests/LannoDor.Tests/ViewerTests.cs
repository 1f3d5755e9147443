using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Platform;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using MvvmCross;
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
		internal static async Task Until(Func<bool> condition)
		{
			for (var i = 0; i < 600 && !condition(); i++)
			{
				await Task.Delay(100);
			}
		}

		private static async Task UntilAsync(Func<Task<bool>> condition)
		{
			for (var i = 0; i < 600 && !await condition(); i++)
			{
				await Task.Delay(100);
			}
		}

		// Signs in and opens the seeded project of that name at its root folder.
		internal static async Task<(Setup Setup, HomeViewModel Home)> OpenProject(string name = "Harbour Office Tower")
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
			await Until(() => home.Projects?.Any(p => p.Project.Name == name) == true);
			home.ProjectSelected.Execute(home.Projects!.First(p => p.Project.Name == name));
			return (setup, home);
		}

		// Signs in, opens the project and walks its folders down the path.
		internal static async Task<(Setup Setup, FolderViewModel Folder)> OpenFolder(string project, params string[] path)
		{
			var (setup, _) = await OpenProject(project);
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

		// Opens the document from the folder it is listed in, as a tap on it does.
		internal static async Task<DocumentViewerViewModel> OpenDocument(Setup setup, FolderViewModel folder, string name)
		{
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
	
		// Picks the cloud tool and drags it across the page, as the view hands on the touches.
		private static async Task<AnnotationViewModel> DrawCloud(DocumentViewerViewModel viewer, IAnnotationService annotations)
		{
			await Until(() => viewer.LayersReady && viewer.ToggleCloud.CanExecute(null));
			viewer.ToggleCloud.Execute(null);
			annotations.ReceiveTouch(new Point(400, 300), TouchState.Start);
			annotations.ReceiveTouch(new Point(700, 600), TouchState.Move);
			annotations.ReceiveTouch(new Point(900, 700), TouchState.End);
			return annotations.AllAnnotations.Single(a => a.AnnotationType == AnnotationType.Cloud);
		}

		private static async Task<bool> StoredOnServer(Guid documentId, Guid annotationId)
		{
			var layers = await Mvx.IoCProvider.Resolve<IDocumentServiceClient>().GetLayersForDocument(documentId, null);
			return layers.Payload?.Annotations?.Any(a => a.Id == annotationId) == true;
		}

		[Fact]
		public async Task ACloudDrawnWithTheCloudToolIsDrawnAndSyncedUp()
		{
			var (setup, viewer) = await OpenLevel1();
			var annotations = Mvx.IoCProvider.Resolve<IAnnotationService>();

			var cloud = await DrawCloud(viewer, annotations);

			var manager = Assert.IsType<AnnotationManager>(Mvx.IoCProvider.Resolve<IAnnotationManager>());
			Assert.Contains(cloud.Id, manager.Annotations);
			await UntilAsync(() => StoredOnServer(viewer.Document.Id, cloud.Id));
			Assert.True(await StoredOnServer(viewer.Document.Id, cloud.Id));
		}
	}
}
