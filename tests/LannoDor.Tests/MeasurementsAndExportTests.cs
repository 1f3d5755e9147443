using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Helpers;
using LannoDor.Core;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse.ExportDocument;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.PhotosExplorer;
using LannoDor.Platform;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using Xunit;
using Point = LannoDor.Client.Entities.Annotations.Point;
using Xunit.Abstractions;
using static LannoDor.Tests.StartTests;

namespace LannoDor.Tests
{
	[Collection("App")]
	public class MeasurementsAndExportTests
	{
		private readonly ITestOutputHelper _out;
		public MeasurementsAndExportTests(ITestOutputHelper o) { _out = o; }

		private static async Task Until(Func<bool> condition)
		{
			for (var i = 0; i < 600 && !condition(); i++)
			{
				await Task.Delay(100);
			}
		}

		[Fact]
		public async Task AMeasureDrawnInAGroupIsExportedAsCsv()
		{
			var (setup, viewer) = await ViewerTests.OpenLevel1();
			await Until(() => viewer.LayersReady);
			var annotations = MvvmCross.Mvx.IoCProvider.Resolve<IAnnotationService>();
			viewer.ToggleMeasure.Execute(null);
			viewer.ToggleCalibration.Execute(null);
			var calibration = await setup.Presenter.WaitFor<CalibrationAndRatioViewModel>(Wait);
			calibration.SetIsImperial.Execute(false);
			var scale = calibration.RatioValues.First(r => !r.IsHeader);
			calibration.RatioSelected.Execute(scale);
			_out.WriteLine($"scale {scale.DisplayIndice} {viewer.SelectedRatioDisplay} can {viewer.ToggleMeasureGroupsCommand.CanExecute(null)}");

			viewer.ToggleMeasureGroupsCommand.Execute(null);
			var groups = await setup.Presenter.WaitFor<MeasureGroupsViewModel>(Wait);
			await Until(() => groups.AddCommand.CanExecute(null));
			setup.Alert.AnswerNext("Walls");
			groups.AddCommand.Execute(null);
			await Until(() => groups.MeasureGroups.Any(g => g.Name == "Walls"));
			foreach (var a in setup.Alert.Shown) _out.WriteLine($"alert {a.Title} {a.Message}");
			_out.WriteLine($"svc groups {string.Join(",", annotations.MeasureGroups.Select(g => g.Name + ":" + g.IsDefault))} vm {groups.MeasureGroups.Count}");
			var walls = groups.MeasureGroups.First(g => g.Name == "Walls");
			groups.SelectGroupCommand.Execute(walls);
			_out.WriteLine($"selected {annotations.SelectedMeasureGroupId == walls.Id}");

			viewer.ToggleLineMeasure.Execute(null);
			foreach (var (point, state) in new[] { (new Point(100, 100), TouchState.Start), (new Point(500, 100), TouchState.Move), (new Point(500, 100), TouchState.End) })
			{
				await setup.MainThread.ExecuteOnMainThreadAsync(() => annotations.ReceiveTouch(point, state));
			}
			await Until(() => walls.Measures.Any(m => m.HasPerimeter));
			var measure = walls.Measures.Single();
			_out.WriteLine($"measure {measure.Perimeter} group {walls.MeasureGroup.Perimeter}");

			groups.ExportCommand.Execute(null);
			var saved = Path.Combine(setup.Storage.GetExternalDataPath(), "Saved", "Level 1.csv");
			await Until(() => File.Exists(saved));
			var csv = await File.ReadAllTextAsync(saved);
			_out.WriteLine(csv);
			Assert.Contains($"Walls", csv);
			Assert.Contains(measure.Perimeter.ToString(), csv);
		}

		[Fact]
		public async Task ThePhotosExplorerShowsTheProjectsPhotos()
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
			await Until(() => home.Projects?.Any(p => p.Project.Name == "Harbour Office Tower") == true);
			var project = home.Projects!.First(p => p.Project.Name == "Harbour Office Tower").Project;
			home.ProjectSelected.Execute(home.Projects!.First(p => p.Project == project));
			var folder = Assert.IsType<FolderViewModel>(await setup.Presenter.WaitFor<FolderViewModel>(Wait));
			await Until(() => folder.Items.Any());
			// The image of the seeded photo, as the app uploads a photo's image.
			var image = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
			await setup.Resolve<AzureBlobStorage>().UploadProjectResource(project.Id, "photos/e1f2a3b4-c5d6-4e7f-8a9b-0c1d2e3f4a62.jpg", image, "image/jpeg");

			folder.ShowIssuesPhotoMenu.Execute(null);
			var menu = Assert.IsType<IssuesPhotoMenuViewModel>(await setup.Presenter.WaitFor<IssuesPhotoMenuViewModel>(Wait));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => menu.TogglePhotosExplorer.Execute(null));
			var explorer = Assert.IsType<PhotosExplorerViewModel>(await setup.Presenter.WaitFor<PhotosExplorerViewModel>(Wait));
			await Until(() => explorer.Photos?.Any() == true);
			var photo = Assert.Single(explorer.Photos);
			await setup.MainThread.ExecuteOnMainThreadAsync(() => explorer.PhotoSelected.Execute(photo));
			var fullScreen = Assert.IsType<FullScreenPhotoViewModel>(await setup.Presenter.WaitFor<FullScreenPhotoViewModel>(Wait));

			Assert.Equal(("Stair core, level 2", "Level 2"), (fullScreen.PhotoService.CurrentPhoto.Description, photo.DocumentName));
			using var http = new HttpClient();
			Assert.Equal(image, await http.GetByteArrayAsync(fullScreen.PhotoService.CurrentPhoto.Url));
		}

		[Fact]
		public async Task ExportingADocumentFromBrowseSendsTheArchiveLink()
		{
			var setup = new Setup(NewDataFolder());
			var login = await LoginScreen(setup);
			login.Password = SeededPassword;
			login.LoginCommand.Execute(null);
			var home = Assert.IsType<HomeViewModel>(await setup.Presenter.WaitFor<HomeViewModel>(Wait));
			await Until(() => home.Projects?.Any(p => p.Project.Name == "Harbour Office Tower") == true);
			home.ProjectSelected.Execute(home.Projects!.First(p => p.Project.Name == "Harbour Office Tower"));
			FolderViewModel folder = null!;
			foreach (var name in new[] { "Architecture", "Floor plans", "Level 1" })
			{
				folder = Assert.IsType<FolderViewModel>(await setup.Presenter.WaitFor<FolderViewModel>(Wait));
				await Until(() => folder.Items.Any(i => i.GetName() == name));
				if (name == "Level 1") break;
				folder.ItemSelectedCommand.Execute(folder.Items.First(i => i.GetName() == name));
				await Until(() => setup.Presenter.Current != folder);
			}

			var level1 = folder.Items.First(i => i.GetName() == "Level 1");
			await setup.MainThread.ExecuteOnMainThreadAsync(() => folder.DownloadItem.Execute(level1));
			var config = Assert.IsType<ExportDocumentConfigViewModel>(await setup.Presenter.WaitFor<ExportDocumentConfigViewModel>(Wait));
			await Until(() => config.SelectLayerPermissionCommand.CanExecute(null));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => config.SelectLayerPermissionCommand.Execute(null));
			var permissions = Assert.IsType<ExportLayerPermissionConfigViewModel>(await setup.Presenter.WaitFor<ExportLayerPermissionConfigViewModel>(Wait));
			permissions.LayerPermissionSelectedCommand.Execute(permissions.LayerPermissions.First(p => p.LayerPermission == ExportLayerPermission.Private));
			await Until(() => config.LayerPermission.HasFlag(ExportLayerPermission.Private));
			_out.WriteLine($"perm {config.LayerPermissions}");
			await setup.MainThread.ExecuteOnMainThreadAsync(() => permissions.CloseCommand.Execute(null));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => config.CompleteCommand.Execute(null));

			await Until(() => setup.Alert.Last?.Title == Strings.download_dialog_title);
			foreach (var a in setup.Alert.Shown) _out.WriteLine($"alert {a.Title} {a.Message}");
			Assert.Equal(Strings.download_dialog_email_sent, setup.Alert.Last?.Message);
		}
	}
}
