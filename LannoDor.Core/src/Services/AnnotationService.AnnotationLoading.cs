/*
 * Builds the annotation view models for one page of a document from remote workflow data. Live
 * pins are fetched first. Then come only the workflows those pins reference, the full type and
 * status lists, and the document's group with type 2. All of these are indexed by Id, so each pin
 * is resolved through dictionary lookups rather than a query per pin. Each resolved pin becomes an
 * Annotation wrapped in a Remote-sourced view model bound to the caller's default layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Database;

namespace LannoDor.Core.Services;

public partial class AnnotationService : IAnnotationService
{
    /// <summary>
    /// Chargement des annotations d'un document en un minimum de requêtes.
    /// Pré-charge toutes les métadonnées (pins, workflows, types, statuts, groupes)
    /// nécessaires à la résolution AnnotationViewModel.
    /// </summary>
    public async Task<List<AnnotationViewModel>> LoadAnnotationsAsync(
        Document document,
        int pageNumber,
        LayerViewModel defaultLayer)
    {
        // All five repositories come from the one remote connection obtained here, so every query
        // below runs against it.
        IDatabaseConnection remoteCx = await _database.GetRemoteDatabaseConnectionAsync();
        IRepository<WorkflowPin> pinRepo = await remoteCx.GetRepositoryAsync<WorkflowPin>(UseIndex: true);
        IRepository<Workflow> workflowRepo = await remoteCx.GetRepositoryAsync<Workflow>(UseIndex: false);
        IRepository<WorkflowType> typeRepo = await remoteCx.GetRepositoryAsync<WorkflowType>(UseIndex: false);
        IRepository<WorkflowStatus> statusRepo = await remoteCx.GetRepositoryAsync<WorkflowStatus>(UseIndex: false);
        IRepository<AnnotationGroup> groupRepo = await remoteCx.GetRepositoryAsync<AnnotationGroup>(UseIndex: false);

        // Only pins of this page that are not marked removed and have a non-null Value are kept,
        // because Value becomes the annotation Source.
        List<WorkflowPin> pins = await pinRepo.GetAsync(x =>
            x.DocumentId == document.Id &&
            x.PageIndex == pageNumber &&
            x.Removed == default &&
            x.Value != null);

        // Returning here skips the workflow, type, status and group queries when the page has no
        // pins.
        if (pins.Count is 0)
            return new List<AnnotationViewModel>();

        // Several pins can share a workflow, so Distinct sends each workflow Id to the IsIn query
        // only once.
        Guid[] workflowIds = pins
            .Select(x => x.WorkflowId)
            .Distinct()
            .ToArray();

        List<Workflow> workflows = await workflowRepo.GetAsync(x =>
            x.Id.IsIn(workflowIds));

        // ToDictionary throws if two rows share an Id, so these lookup tables rely on unique Ids.
        Dictionary<Guid, Workflow> workflowById = workflows.ToDictionary(x => x.Id);

        List<WorkflowType> types = await typeRepo.GetAsync(WorkflowType.GetWorkflowTypes);
        List<WorkflowStatus> statuses = await statusRepo.GetAsync(WorkflowStatus.GetWorkflowStatuses);

        Dictionary<Guid, WorkflowType> typeById = types.ToDictionary(x => x.Id);
        Dictionary<Guid, WorkflowStatus> statusById = statuses.ToDictionary(x => x.Id);

        AnnotationGroup? group = (await groupRepo.GetAsync(x => x.DocumentId == document.Id && x.Type == 2)).FirstOrDefault();

        List<AnnotationViewModel> annotations = new List<AnnotationViewModel>();

        foreach (WorkflowPin pin in pins)
        {
            // A pin whose workflow, type or status cannot be found is skipped without error, so
            // the result may hold fewer items than pins.
            if (!workflowById.TryGetValue(pin.WorkflowId, out Workflow? workflow))
                continue;

            if (!typeById.TryGetValue(workflow.TypeId, out WorkflowType? type))
                continue;

            if (!statusById.TryGetValue(workflow.StatusId, out WorkflowStatus? status))
                continue;

            int annotationIndex = 0;
            string annotationId = pin.WorkflowId.ToString();

            // The position of the workflow Id within the group content sets the annotation index.
            // With no group, no content or no match, the index stays 0. For content ["a","b"] and
            // a pin whose WorkflowId string is "b", the index is 1.
            if (group?.Content is not null)
            {
                for (int i = 0; i < group.Content.Count; i++)
                {
                    if (group.Content.ElementAt(i) == pin.WorkflowId.ToString())
                    {
                        annotationIndex = i;
                        annotationId = group.Content.ElementAt(i);
                        break;
                    }
                }
            }

            var annotation = new Annotation
            {
                Id = annotationId,
                DocumentId = document.Id,
                PageIndex = pageNumber,
                Index = annotationIndex,
                WorkflowId = pin.WorkflowId,
                Type = type.Name,
                Source = pin.Value
            };

            var vm = new AnnotationViewModel(
                annotation,
                workflow,
                type,
                status,
                AnnotationViewModel.AnnotationSource.Remote);

            // Every view model gets the same layer passed in by the caller.
            vm.ApplyAnnotationLayerVm(defaultLayer);
            annotations.Add(vm);
        }

        return annotations;
    }
}
