/*
 * Adds stamp annotations at a location supplied through navigation, either from picked files or
 * gallery images or by opening a stamp list. Each picked file is registered as a project stamp,
 * placed as the selected and focused annotation, and saved. A failure on one file is logged while
 * the rest still run, and a single error alert follows at the end. The command properties stay
 * null until InitCommands runs.
 */
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;

namespace LannoDor.Core.ViewModels.Viewer;

public class SelectStampViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
{
    public static string StaticContext = "SelectStampViewModel";

    private readonly StampService _stampService;
    private readonly IAnnotationService _annotationService;
    private readonly ProjectBrowseService _projectBrowseService;
    private readonly IAsyncAlert _asyncAlert;

    public override string Context => StaticContext;

    public Point Location { get; private set; }

    public DocumentViewerViewModel CallingViewModel { get; set; }

    public ICommand StampListCommand { get; private set; }
    public ICommand StampFromFilesCommand { get; private set; }
    public ICommand StampFromGalleryCommand { get; private set; }

    public SelectStampViewModel(
        StampService stampService,
        IAnnotationService annotationService,
        ProjectBrowseService projectBrowseService,
        IAsyncAlert asyncAlert)
    {
        _stampService       = stampService;
        _annotationService  = annotationService;
        _projectBrowseService = projectBrowseService;
        _asyncAlert          = asyncAlert;
    }

    #region IMvxViewModel

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // The location arrives as a serialized string and is deserialized into a Point.
        Location = parameter.Get("location", (string location) => location.Deserialize<Point>());
    }

    #endregion

    #region Command creation

    protected override void InitCommands()
    {
        base.InitCommands();

        StampListCommand        = CommandFactory.CreateCommand             (() => CreateStampFromList());
        StampFromFilesCommand   = CommandFactory.CreateAsyncCommand(async () => await CreateStamp(false));
        StampFromGalleryCommand = CommandFactory.CreateAsyncCommand(async () => await CreateStamp(true));
    }

    #endregion

    private async Task CreateStamp(bool fromGallery)
    {
        // The chosen files are awaited before the progress indicator appears. An empty result adds
        // nothing and shows no alert.
        var openFiles    = await _stampService.SelectStampOneTime(fromGallery);
        var hasException = false;
        using (Progress())
        {
            foreach (var openFile in openFiles)
            {
                try
                {
                    await AddStamp(openFile);
                }
                catch (Exception e)
                {
                    // Failures are caught per file so one bad file does not stop the others, and
                    // the flag gathers them into one alert.
                    e.LogException();
                    hasException = true;
                }
            }
        }

        if (hasException)
            await _asyncAlert.ShowSystem(string.Empty, Localize("generic_error_message"), Localize("ok"));
    }

    private async Task AddStamp(Services.Entities.OpenFileResult openFile)
    {
        // A stamp cannot be created without a current project, and this exception reaches the
        // catch in CreateStamp.
        var projectId = _projectBrowseService.GetCurrentProjectId();
        if (projectId == null)
            throw new Exception("Unable to add stamp: no project selected.");

        var stampId = await _stampService.CreateProjectStamp(projectId.Value, openFile.FileName, openFile.Data);

        // The callback fills in the stamp reference with the current project and the id just
        // returned.
        var stampAnnotation = _annotationService.AddAnnotation(AnnotationType.Stamp, AnnotationToolState.Selected, true,
            annotation =>
            {
                annotation.Stamp = new StampInfo
                {
                    ProjectId = projectId.Value,
                    StampId   = stampId
                };
            });

        var saveTask = _annotationService.AddOrUpdate(stampAnnotation.ToAnnotation()); // Trigger this to avoid waiting to see the stamp
        // All annotations in MyAnnotations are unselected before the new stamp is marked selected
        // and focused, which leaves it as the only selection.
        _annotationService.UnselectAnnotations(_annotationService.MyAnnotations);
        stampAnnotation.SetState(AnnotationState.Selected);
        _annotationService.FocusedAnnotation = stampAnnotation;

        // The save is awaited last, so a failed save still surfaces in CreateStamp as an error
        // after the stamp is already selected.
        await saveTask;
    }

    private void CreateStampFromList()
    {
        // The menu is hidden before the list opens, and Stamp is the only tool left out of the
        // unselect call.
        HideStampMenu();
        ShowModalViewModel<StampListViewModel>();
    }

    private void HideStampMenu()
    {
        CallingViewModel.UnselectAllAnnotationToolsExcept(AnnotationType.Stamp);
        CallingViewModel.ToggleSelectStampCommand.Execute();
    }
}
