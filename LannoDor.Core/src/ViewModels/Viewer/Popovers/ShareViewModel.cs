/*
 * A popover view model that offers three ways to hand off the open sheet: save it as a file, print
 * it, or share a link to it. Prepare copies navigation parameters into fields, and the three
 * commands then read them. Each command first runs CloseCommand. When the sheet has more than one
 * page, it asks whether to export all pages, gathers the ids of visible layers, issues and
 * workflow pins, and requests a server export. Save and print poll that export until it finishes,
 * while share uses the returned URL straight away. When the view disappears it clears the calling
 * viewer's share-popup flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using Models.Navigation;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class ShareViewModel : BaseShareViewModel,
        IHasCallingViewModel<DocumentViewerViewModel>
    {
        private readonly IAsyncAlert _asyncAlert;
        private readonly IExportService _exportService;
        private readonly IAnnotationService _annotationService;
        private readonly IWorkflowService _workflowService;
        /// <summary>
        /// The current page number, which is used as the export page when the user does not choose
        /// all pages.
        /// </summary>
        private int? _page;
        private Guid _id;
        private int _pageCount;
        private string _fullSheetFilePath;
        /// <summary>
        /// Each command is built on first access through ??= and cached in these fields, so
        /// bindings always get the same instance.
        /// </summary>
        private ICommand _saveAsFullSheet;
        private ICommand _printFullSheet;
        private ICommand _shareFullSheet;

        /// <summary>
        /// Must be assigned before the view disappears, because ViewWillDisappear dereferences it
        /// without a null check.
        /// </summary>
        public DocumentViewerViewModel CallingViewModel { get; set; }

        public ShareViewModel(
            IAsyncAlert asyncAlert,
            ApplicationService applicationService,
            IExportService exportService,
            IAnnotationService annotationService,
            IWorkflowService workflowService) : base(applicationService)
        {
            _asyncAlert = asyncAlert;
            _exportService = exportService;
            _annotationService = annotationService;
            _workflowService = workflowService;
        }

        /// <summary>
        /// Reads the named string parameters. Page, page count and id go through the Safe
        /// conversions before they are stored.
        /// </summary>
        public override void Prepare(LegacyNavigationModel parameter)
        {
            CurrentViewFilePath = parameter.Get("currentViewFilePath");
            // Writes the backing field directly, so no property-change notification is raised for
            // FullSheetFilePath here.
            _fullSheetFilePath = parameter.Get("fullSheetFilePath");
            _sheetName = parameter.Get("sheetName");
            _page = parameter.Get<int>("page", p => p.SafeToInt());
            _pageCount = parameter.Get<int>("pageCount", pc => pc.SafeToInt());
            _id = parameter.Get<Guid>("id", i => i.SafeToGuid());
        }

        public override void ViewWillDisappear()
        {
            // If CallingViewModel is null this throws, and base.ViewWillDisappear is never
            // reached.
            CallingViewModel.IsSharePopupVisible = false;
            base.ViewWillDisappear();
        }

        public string FullSheetFilePath
        {
            get => _fullSheetFilePath;
            // SetProperty stores the value and raises change notification, unlike the direct
            // assignment in Prepare.
            set => SetProperty(ref _fullSheetFilePath, value);
        }

        public ICommand SaveAsFullSheet =>
            _saveAsFullSheet ??= new MvxAsyncCommand<object>(async originatingView =>
            {
                // Closing runs before any awaited work, so the alerts and progress that follow
                // appear after the popover has been dismissed.
                CloseCommand.Execute(null);
                if (!ConnectivityService.IsConnected)
                {
                    await _asyncAlert.ShowSystem(Localize("connection_problem"), Localize("share_savefullsheetonlinemessage"), Localize("ok"));
                    return;
                }
                // The && short-circuits, so a single-page sheet skips the prompt and exports the
                // current page. Any other count, including 0, shows it. The first button ("all")
                // makes ShowSystem return true. For example, on page 3 of 10, choosing current
                // gives page 3, and choosing all gives null.
                var allPages = _pageCount != 1 &&
                               await _asyncAlert.ShowSystem(string.Empty, string.Format(Localize("share_page_message"), _page, _pageCount),
                                   Localize("share_page_all"),
                                   Localize("share_page_current"));
                // A null page asks the export service for every page.
                int? page = allPages ? null : _page;

                using (Progress(true, true, "loading_please_wait"))
                {
                    // The all-pages flag is passed on so the visible layers match the export
                    // scope.
                    var layers = await _annotationService.GetVisibleLayers(allPages);
                    var issues = _annotationService.GetVisibleIssues();
                    // Pins may be null. The ?. below then passes a null pin list rather than an
                    // empty one.
                    var pins = await _workflowService.GetWorkflowPinsForExport(_id);

                    // The null mime type here differs from the print command, which passes an
                    // explicit type.
                    var exportPdfMail = await _exportService.ExportDocument(_id, page,
                        layers.Select(l => l.Id).ToList(),
                        issues.Select(i => i.Id).ToList(),
                        null,
                        pins?.Select(p => p.Id).ToList()
                    );

                    // With no result or an empty Url, the command ends silently inside the
                    // progress scope.
                    if (exportPdfMail != null && !string.IsNullOrWhiteSpace(exportPdfMail.Url))
                    {
                        // Polls until the status is Done or Failed. No retry limit exists, and any
                        // exception from GetExportPdf propagates out of the command.
                        while (true)
                        {
                            if (exportPdfMail.Status == ExportStatus.Done)
                            {
                                // Saves from the export URL under the sheet name as a PDF,
                                // anchored to the view that invoked the command.
                                await DeviceInfo.SaveFileAs(new Uri(exportPdfMail.Url), _sheetName, FileType.Pdf, originatingView);
                                break;
                            }

                            if (exportPdfMail.Status == ExportStatus.Failed)
                            {
                                // FireAndForget lets the loop break and the progress scope close
                                // without waiting for the alert to be dismissed.
                                _asyncAlert.ShowSystem(Localize("file_problem"), Localize("error_generating_pdf"), Localize("ok")).FireAndForget();
                                break;
                            }

                            await Task.Delay(500);
                            // The refreshed result replaces the previous one. The Url check above
                            // is not repeated for these later results.
                            exportPdfMail = await _exportService.GetExportPdf(exportPdfMail.DocumentId, exportPdfMail.Id);
                        }
                    }
                }
            });

        public ICommand PrintFullSheet =>
            _printFullSheet ??= new MvxAsyncCommand(async() =>
            {
                CloseCommand.Execute(null);

                if (!ConnectivityService.IsConnected)
                {
                    await _asyncAlert.ShowSystem(Localize("connection_problem"), Localize("share_printfullsheetonlinemessage"), Localize("ok"));
                    return;
                }
                // Set only by the catch below, so the fallback prompt appears after the progress
                // scope has closed.
                bool errorOccurred = false;

                var allPages = _pageCount != 1 &&
                               await _asyncAlert.ShowSystem(string.Empty, string.Format(Localize("share_page_message"), _page, _pageCount),
                                   Localize("share_page_all"),
                                   Localize("share_page_current"));
                int? page = allPages ? null : _page;

                // Unlike the save command, layers, issues and pins are gathered before the
                // progress indicator appears.
                var layers = await _annotationService.GetVisibleLayers(allPages);
                var issues = _annotationService.GetVisibleIssues();
                var pins = await _workflowService.GetWorkflowPinsForExport(_id);
                // The same mime type is used for the export, the print launch and reopening the
                // last print, so all three stay consistent.
                var mimeType = DeviceInfo.IsPrintPDFSupported() ? "application/pdf" : "image/tiff";

                using(Progress(true, true, "loading_please_wait"))
                {
                    var exportPdfMail = await _exportService.ExportDocument(_id, page, 
                        layers.Select(l => l.Id).ToList(),
                        issues.Select(i => i.Id).ToList(),
                        mimeType,
                        pins?.Select(p => p.Id).ToList()
                    );

                    if (exportPdfMail != null && !string.IsNullOrWhiteSpace(exportPdfMail.Url))
                    {
                        // Any exception during polling or launching the print is swallowed and
                        // turned into the open-file prompt.
                        try
                        {
                            while (true)
                            {
                                if (exportPdfMail.Status == ExportStatus.Done)
                                {
                                    DeviceInfo.LaunchPrintFullSheet(exportPdfMail.DocumentId, exportPdfMail.Url, mimeType);
                                    break;
                                }

                                if (exportPdfMail.Status == ExportStatus.Failed)
                                {
                                    _asyncAlert.ShowSystem(Localize("file_problem"), Localize("error_generating_pdf"), Localize("ok")).FireAndForget();
                                    break;
                                }

                                await Task.Delay(500);
                                exportPdfMail = await _exportService.GetExportPdf(exportPdfMail.DocumentId, exportPdfMail.Id);
                            }
                        }
                        catch (Exception)
                        {
                            errorOccurred = true;
                        }
                    }
                }

                if (errorOccurred)
                {
                    // ShowSystem returns true for the first button ("ok"), which opens the file
                    // instead of printing it.
                    var openFile = await _asyncAlert.ShowSystem(Localize("printing_problem"), Localize("printing_open_file_prompt"), Localize("ok"), Localize("cancel"));
                    if (openFile)
                    {
                        // Reopens the last full-sheet print for this document id in the mime type
                        // chosen earlier.
                        DeviceInfo.OpenLastFullsheetPrint(_id, mimeType);
                    }
                }
            });

        public ICommand ShareFullSheet =>
            _shareFullSheet ??= new MvxAsyncCommand<object>(async originatingView =>
            {
                // Unlike save and print, there is no connectivity check before exporting.
                CloseCommand.Execute(null);
                var allPages = _pageCount != 1 &&
                               await _asyncAlert.ShowSystem(string.Empty, string.Format(Localize("share_page_message"), _page, _pageCount),
                                   Localize("share_page_all"),
                                   Localize("share_page_current"));
                int? page = allPages ? null : _page;

                var layers = await _annotationService.GetVisibleLayers(allPages);
                var issues = _annotationService.GetVisibleIssues();
                var pins = await _workflowService.GetWorkflowPinsForExport(_id);
                // There is no polling here. The Url is used as soon as it is present, whatever the
                // export Status.
                var exportPdf = await _exportService.ExportDocument(_id, page, 
                    layers.Select(l => l.Id).ToList(),
                    issues.Select(i => i.Id).ToList(),
                    null,
                    pins?.Select(p => p.Id).ToList()
                );

                if (exportPdf != null && !string.IsNullOrWhiteSpace(exportPdf.Url))
                {
                    // Passes the invoking view, a subject formatted with the sheet name, a body
                    // containing the URL, the URL itself and the export's file name to the share
                    // popover.
                    await NavigationService.ChangePresentation(new ShowShareMessagePopoverViewModelHint(
                        originatingView,
                        string.Format(Localize("share_mailsubject"), _sheetName),
                        string.Format(Localize("share_mailfullsheetbody"), exportPdf.Url),
                        exportPdf.Url,
                        exportPdf.FileName));
                }
                else
                {
                    // Shown when the export result is null or its Url is empty.
                    await _asyncAlert.ShowSystem(Localize("share_exportpdferrortitle"), Localize("share_exportpdferrormessage"), Localize("ok"));
                }
            });
    }
}
