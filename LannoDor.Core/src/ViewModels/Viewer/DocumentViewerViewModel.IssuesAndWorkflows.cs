/*
 * Routes pin and issue actions in the document viewer to the matching modal or screen, and runs
 * the version-compare popover. Issue and template-selection modals open through
 * ShowModalAfterTouchUp. Opening a pin's workflow fetches the workflow, loads its project's
 * workflows into the shared context manager under a loading overlay, then navigates to it.
 * CompareFiles works as a toggle driven by IsCompareSelectionVisible, and reads its result from
 * the modal folder navigation service rather than from the popover.
 */
using System.Collections.Immutable;
using System.Drawing;
using System.Reactive.Linq;
using MvvmCross;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Navigation;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Core.ViewModels.Workflows;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModels.Viewer;

public partial class DocumentViewerViewModel
{
    private void ShowIssueForAnnotation(Guid annotationId)
    {
        var annotation = _annotationService.FindAnnotation(annotationId);
        // An annotation with a non-empty linked issue opens that issue's detail; otherwise the
        // category selection opens so a new issue can be chosen for it.
        if (annotation.Issue?.Id != null && annotation.Issue.Id != Guid.Empty)
        {
            ShowModalViewModel<IssueDetailViewModel>(true, null, new { IssueId = annotation.Issue.Id, AnnotationId = annotationId.ToString() });
        }
        else
        {
            // The returned task is not awaited here, so errors are only logged.
            ShowModalAfterTouchUp(() => ShowModalViewModel<IssueSelectCategoryViewModel>(true, null, new { AnnotationId = annotationId.ToString(), DocumentId = DocumentItemViewModel.Document.Id })).FireAndForget(logException: true);
        }
    }

    /// <summary>
    /// Opens the workflow linked to the pin of the given annotation.
    /// </summary>
    /// <param name="annotationId"></param>
    private async void OpenPinWorkflow(Guid annotationId)
    {
        var annotation = _annotationService.FindAnnotation(annotationId);
        // A pin with no workflow id, or an empty one, has nothing to open.
        if (annotation == null || annotation.WorkflowPinInfo?.WorkflowId == null || annotation.WorkflowPinInfo.WorkflowId == Guid.Empty)
            return;

        try
        {
            var workflowService = Mvx.IoCProvider.Resolve<IWorkflowService>();
            var contextManager = Mvx.IoCProvider.Resolve<ViewModelsContext.IContextManager>();

            // Construimos los parametros mediante el WorkflowId.
            var workflow = await workflowService.GetWorkflow(annotation.WorkflowPinInfo.WorkflowId);
            // The type id is cast to Guid for the navigation model below, so a workflow without
            // one stops here.
            if (workflow?.ProjectWorkflowTypeId == null)
                return;

            // Cargamos los flujos del proyecto del pin en el contexto.
            using (Mvx.IoCProvider.Resolve<PlatformIntegrations.ILoadingOverlay>().Show(true, !contextManager.Workflows.List().Any(), Localize("progress_loading"), false))
            {
                // The overlay's second argument is true only while the context holds no workflows
                // yet.
                await contextManager.Workflows.Load(workflow.ProjectId).Safe();
            }

            // Se navega al flujo indicado.
            await NavigationService.Navigate<WorkflowDetailViewModel, WorkflowNavModel>(new WorkflowNavModel
            {
                ProjectId = workflow.ProjectId,
                WorkflowTypeId = (Guid)workflow.ProjectWorkflowTypeId,
                WorkflowId = workflow.Id
            });
        }
        catch (Exception ex)
        {
            // Because the method is async void, an exception not caught here would escape to the
            // synchronization context instead of to a caller.
            Logger.Log(LogLevel.Error, $"Error opening workflow from pin: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Abre el modal de selección de la plantilla para el pin y muestra 
    /// la vista
    /// </summary>
    /// <param name="annotation"></param>
    private async void ShowWorkflowSelection(AnnotationViewModel annotation)
    {
        // Uses the first point of the first stroke as the pin location, falling back to (0, 0)
        // when there are no strokes or points.
        var point = annotation.Strokes?.FirstOrDefault()?.Points?.FirstOrDefault() ?? new Client.Entities.Annotations.Point(0, 0);
        var navModel = new WorkflowPinLinkNavModel
        {
            ProjectId = _project!.Id,
            WorkflowTypeId = SelectedWorkflowTypeId,
            AnnotationId = annotation.Id,
            PinLocation = point.Serialize(),
            DocumentId = Document.Id,
            PageNumber = CurrentPage,
        };

        await ShowModalAfterTouchUp(() => ShowModalViewModel<WorkflowPinLinkViewModel>(true, null, navModel));
    }

    /// <summary>
    /// Muestra la pantalla de selección de versiones del documento para compararlo con el actual
    /// </summary>
    private async Task CompareFiles()
    {
        // A second call while the popover is open closes it and reports an unsuccessful selection.
        if (IsCompareSelectionVisible)
        {
            Close("CompareSelectionViewModel");
            _modalFolderNavigationService.SelectionComplete(false);
            IsCompareSelectionVisible = false;
        }
        else if (_project != null && DocumentItemViewModel?.Document != null)
        {
            // This method does not wait for the popover; it waits for the selection result
            // through the folder navigation service.
            ShowPopoverViewModel<CompareSelectionViewModel>(null!, new
                {
                    isEntryPoint = true,
                    document = DocumentItemViewModel.Document.Serialize(),
                    canSeeToggle = _project.ProjectRole.CanSeeAllRevisions()
                },
                "CompareSelectionViewModel",
                false);
            IsCompareSelectionVisible = true;
            
            // Execution stays here until the folder navigation service reports the user's choice.
            bool success = await _modalFolderNavigationService.AwaitSelectionCompleted();   
            
            if (success)
            {
                // Take(1) makes the await yield the first value the observable produces and then
                // complete.
                var document = await _modalFolderNavigationService.GetAndObserveSelectedDocument().Take(1);

                var page = await _modalFolderNavigationService.GetAndObserveSelectedPage().Take(1);

                CompareWith(document, page);
            }
            else IsCompareSelectionVisible = false;
        }
    }
}
