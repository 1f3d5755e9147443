/*
 * Drives calibration, measure groups, line and area measures, the photos explorer and document
 * export through their view models' commands. The sign-in, folder and document helpers come from
 * ViewerTests. Touches reach IAnnotationService on the main thread, as the view would send them.
 * Each wait polls with Until or UntilAsync before an assertion checks the result.
 * MetricCalibration opens a sheet's calibration screen in metric, and Touch replays touches in
 * order.
 */
using LannoDor.Client.Interfaces;
using LannoDor.Core;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Browse.ExportDocument;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.PhotosExplorer;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Platform;
using Xunit;
using static LannoDor.Tests.StartTests;
using static LannoDor.Tests.ViewerTests;
using Point = LannoDor.Client.Entities.Annotations.Point;

namespace LannoDor.Tests
{
	// Measurements (calibration, measure groups, CSV export), the photos explorer and document
	// export, driven as a user's taps would drive them after signing in with the seeded user.
	[Collection("App")]
	public class MeasurementsAndExportTests
	{
		[Fact]
		public async Task AMeasureDrawnInAGroupOnACalibratedSheetIsExportedAsCsv()
		{
			var (setup, viewer) = await OpenLevel1();
			var calibration = await MetricCalibration(setup, viewer);
			// RatioValues mixes header rows with scales, and the first non-header entry is chosen.
			// Its DisplayIndice is the text the CSV row repeats.
			var scale = calibration.RatioValues!.First(r => !r.IsHeader);
			calibration.RatioSelected.Execute(scale);

			viewer.ToggleMeasureGroupsCommand.Execute(null);
			var groups = Assert.IsType<MeasureGroupsViewModel>(await setup.Presenter.WaitFor<MeasureGroupsViewModel>(Wait));
			// AddCommand can't run until the groups screen has loaded. Until polls for about a
			// minute and then returns either way.
			await Until(() => groups.AddCommand.CanExecute(null));
			// The next prompt is answered with "Walls", so the group that AddCommand creates takes
			// that name.
			setup.Alert.AnswerNext("Walls");
			groups.AddCommand.Execute(null);
			await Until(() => groups.MeasureGroups.Any(g => g.Name == "Walls"));
			var walls = groups.MeasureGroups.First(g => g.Name == "Walls");
			// Selecting the group before drawing puts the new measure into it, so walls.Measures
			// later holds exactly one measure.
			groups.SelectGroupCommand.Execute(walls);
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.ToggleLineMeasure.Execute(null));
			var annotations = setup.Resolve<IAnnotationService>();
			// A horizontal stroke of 400 stroke units, from x 100 to x 500. Move and End share a
			// point, so the release adds no length.
			foreach (var (point, state) in new[] { (new Point(100, 100), TouchState.Start), (new Point(500, 100), TouchState.Move), (new Point(500, 100), TouchState.End) })
			{
				await setup.MainThread.ExecuteOnMainThreadAsync(() => annotations.ReceiveTouch(point, state));
			}
			await Until(() => walls.Measures.Any(m => m.HasPerimeter));
			var measure = Assert.Single(walls.Measures);

			groups.ExportCommand.Execute(null);
			// The export is done once the device records a SaveFileAs request for "Level 1.csv".
			// The file is then read from Saved under the external data path.
			await Until(() => setup.DeviceInfo.Requests.Contains(("SaveFileAs", "Level 1.csv")));
			var csv = await File.ReadAllTextAsync(Path.Combine(setup.Storage.GetExternalDataPath(), "Saved", "Level 1.csv"));
			// The row holds the group, the measure's name, the chosen scale's display text, A, and
			// the measure's perimeter, in that order.
			Assert.Contains($"Walls,\"Measure #1\",\"{scale.DisplayIndice}\",A,\"{measure.Perimeter}\"", csv);
		}

		// The sheet's calibration screen, opened from the measure tools once its layers are bound, in metric.
		private static async Task<CalibrationAndRatioViewModel> MetricCalibration(Setup setup, DocumentViewerViewModel viewer)
		{
			// Both toggles are also waited for, since either may still refuse to run after the
			// layers are bound.
			await Until(() => viewer.LayersReady && viewer.ToggleMeasure.CanExecute(null) && viewer.ToggleCalibration.CanExecute(null));
			// Both commands run in one main-thread dispatch, with the measure tools first and the
			// calibration toggle after them.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => { viewer.ToggleMeasure.Execute(null); viewer.ToggleCalibration.Execute(null); });
			var calibration = Assert.IsType<CalibrationAndRatioViewModel>(await setup.Presenter.WaitFor<CalibrationAndRatioViewModel>(Wait));
			calibration.SetIsImperial.Execute(false);
			return calibration;
		}

		// Touches as the view hands them on, from the main thread.
		private static async Task Touch(Setup setup, params (int X, int Y, TouchState State)[] touches)
		{
			// Each touch is awaited before the next one is dispatched, which keeps Start, Move and
			// End in order.
			foreach (var (x, y, state) in touches)
			{
				await setup.MainThread.ExecuteOnMainThreadAsync(() => setup.Resolve<IAnnotationService>().ReceiveTouch(new Point(x, y), state));
			}
		}

		// The seeded sheets are 72 pixels to the inch and strokes run at twice the page, so 1440
		// stroke units are 10 drawing inches: 254 mm, 12.7 m at 1:50.
		[Fact]
		public async Task ALineAndAnAreaMeasuredAtAScaleReadTheirRealLengthAndArea()
		{
			var (setup, folder) = await OpenFolder("Riverside School", "Structure");
			var viewer = await OpenDocument(setup, folder, "Foundation plan");
			var calibration = await MetricCalibration(setup, viewer);
			// Picks the 1:50 scale, so 254 mm on the sheet becomes 254 × 50 = 12700 mm.
			calibration.RatioSelected.Execute(calibration.RatioValues!.First(r => r.Ratio == 50));

			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.ToggleLineMeasure.Execute(null));
			// From x 100 to x 1540 is 1440 stroke units, the line that is later read as 12.7 m.
			await Touch(setup, (100, 100, TouchState.Start), (1540, 100, TouchState.Move), (1540, 100, TouchState.End));
			var line = setup.Resolve<IAnnotationService>().FocusedAnnotation!;
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.ToggleAreaMeasure.Execute(null));
			// Each corner is a tap, a Start and an End at one point. Together they give a 1440 by
			// 1440 square that reads 12.7 × 12.7 = 161.29 m².
			foreach (var (x, y) in new[] { (100, 100), (1540, 100), (1540, 1540), (100, 1540) })
			{
				await Touch(setup, (x, y, TouchState.Start), (x, y, TouchState.End));
			}
			var area = setup.Resolve<IAnnotationService>().FocusedAnnotation!;
			// Confirms the drawn area, as the bottom button does, before either measure is read.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.PositiveBottomButtonCommand.Execute(null));

			Assert.Equal(("12.7 m", "161.29 m²"), (line.Measure!.Perimeter.AsString(), area.Measure!.Area.AsString()));
		}

		// 1440 stroke units typed as 5 m make 720 read 2.5 m.
		[Fact]
		public async Task CalibratingByALineOfKnownLengthMakesALaterLineReadInProportion()
		{
			var (setup, folder) = await OpenFolder("Harbour Office Tower", "Architecture", "Floor plans");
			var viewer = await OpenDocument(setup, folder, "Level 2");
			var calibration = await MetricCalibration(setup, viewer);
			// In calibration mode, the next stroke is the reference line instead of a measure.
			calibration.ToggleCalibrationMode.Execute(null);
			await Touch(setup, (100, 100, TouchState.Start), (1540, 100, TouchState.Move), (1540, 100, TouchState.End));
			// CanEnterDistance turns true once the reference line is drawn. The Assert fails the
			// test if Until ran out of time.
			await Until(() => calibration.CanEnterDistance);
			Assert.True(calibration.CanEnterDistance);
			calibration.CalibrationMajorUnitValue = "5";
			await setup.MainThread.ExecuteOnMainThreadAsync(() => calibration.SaveCalibration.Execute());

			await setup.MainThread.ExecuteOnMainThreadAsync(() => viewer.ToggleLineMeasure.Execute(null));
			// From x 100 to x 820, a 720-unit line measured on the same calibration.
			await Touch(setup, (100, 400, TouchState.Start), (820, 400, TouchState.Move), (820, 400, TouchState.End));

			Assert.Equal("2.5 m", setup.Resolve<IAnnotationService>().FocusedAnnotation!.Measure!.Perimeter.AsString());
			// The calibration line as the server keeps it, with its scale: 5 m to 254 mm.
			var calibrationId = setup.Resolve<IAnnotationService>().CalibrationMeasure!.Id;
			// Reads the document's layers from the server and returns the JSON Data of the
			// calibration annotation, or null while it isn't there. A failed request surfaces
			// through t.Result.
			Task<string?> Stored() => setup.Resolve<IDocumentServiceClient>().GetLayersForDocument(viewer.Document.Id, null)
				.ContinueWith(t => t.Result.Payload?.Annotations?.FirstOrDefault(a => a.Id == calibrationId)?.Data);
			// The server copy arrives after the local save, so it is polled for. The expected
			// ratio is 5000 mm / 254 mm ≈ 19.685.
			await UntilAsync(async () => (await Stored())?.Contains("\"CalibrationRatio\":19.685") == true);
			Assert.Contains("\"CalibrationRatio\":19.685", await Stored());
		}

		[Fact]
		public async Task ThePhotosExplorerShowsTheProjectsPhotos()
		{
			var (setup, root) = await OpenFolder("Harbour Office Tower");
			// The folder's items are awaited so the project screen has loaded before its menu is
			// used.
			await Until(() => root.Items.Any());
			root.ShowIssuesPhotoMenu.Execute(null);
			var menu = Assert.IsType<IssuesPhotoMenuViewModel>(await setup.Presenter.WaitFor<IssuesPhotoMenuViewModel>(Wait));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => menu.TogglePhotosExplorer.Execute(null));
			var explorer = Assert.IsType<PhotosExplorerViewModel>(await setup.Presenter.WaitFor<PhotosExplorerViewModel>(Wait));
			// Photos is null until it loads, hence the == true. The photo is found by its
			// description.
			await Until(() => explorer.Photos?.Any(p => p.Description == "Stair core, level 2") == true);
			var photo = explorer.Photos.First(p => p.Description == "Stair core, level 2");
			await setup.MainThread.ExecuteOnMainThreadAsync(() => explorer.PhotoSelected.Execute(photo));
			var fullScreen = Assert.IsType<FullScreenPhotoViewModel>(await setup.Presenter.WaitFor<FullScreenPhotoViewModel>(Wait));

			// The full-screen view's current photo must be the tapped one, and that photo must
			// belong to Level 2.
			Assert.Equal((photo.Id, "Level 2"), (fullScreen.PhotoService.CurrentPhoto.Id, photo.DocumentName));
			// GetByteArrayAsync throws on an error status, so a missing image fails the test, not
			// just an empty body.
			using var http = new HttpClient();
			// The image the full screen view loads from storage.
			Assert.NotEmpty(await http.GetByteArrayAsync(fullScreen.PhotoService.CurrentPhoto.Url));
		}

		[Fact]
		public async Task ExportingADocumentWithItsPrivateLayersSendsTheArchiveLink()
		{
			var (setup, folder) = await OpenFolder("Harbour Office Tower", "Architecture", "Floor plans");
			await Until(() => folder.Items.Any(i => i.GetName() == "Level 1"));

			// DownloadItem on a document row opens the export settings screen.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => folder.DownloadItem.Execute(folder.Items.First(i => i.GetName() == "Level 1")));
			var config = Assert.IsType<ExportDocumentConfigViewModel>(await setup.Presenter.WaitFor<ExportDocumentConfigViewModel>(Wait));
			await Until(() => config.SelectLayerPermissionCommand.CanExecute(null));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => config.SelectLayerPermissionCommand.Execute(null));
			var permissions = Assert.IsType<ExportLayerPermissionConfigViewModel>(await setup.Presenter.WaitFor<ExportLayerPermissionConfigViewModel>(Wait));
			// Picks the Private entry. LayerPermission is a flag set, so the wait below checks its
			// bit with HasFlag.
			permissions.LayerPermissionSelectedCommand.Execute(permissions.LayerPermissions.First(p => p.LayerPermission == ExportLayerPermission.Private));
			await Until(() => config.LayerPermission.HasFlag(ExportLayerPermission.Private));
			// The permissions popover is closed before CompleteCommand starts the export.
			await setup.MainThread.ExecuteOnMainThreadAsync(() => permissions.CloseCommand.Execute(null));
			await setup.MainThread.ExecuteOnMainThreadAsync(() => config.CompleteCommand.Execute(null));

			// On success, an alert with the download title appears, and its message must be the
			// email-sent text.
			await Until(() => setup.Alert.Last?.Title == Strings.download_dialog_title);
			Assert.Equal(Strings.download_dialog_email_sent, setup.Alert.Last?.Message);
		}
	}
}
