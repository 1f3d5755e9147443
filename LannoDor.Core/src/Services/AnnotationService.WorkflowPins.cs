/*
 * Builds display annotations for the workflow pins on one page of a document. The method reads the
 * non-deleted pins for the document's initial revision and page. It batch-loads their workflows,
 * then the workflow types and statuses those workflows reference, and indexes each set by Id. Each
 * pin becomes a Reference annotation that reuses the pin's Id and takes its color from its status.
 * Every annotation is put in the document's default group and the given layer, and wrapped in a
 * view model that carries workflow pin info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Database;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    public partial class AnnotationService : IAnnotationService
    {
        /// <summary>
        /// Loads workflow pins on a specific page and converts them to AnnotationViewModels for display as appropriate icons.
        /// </summary>
        public async Task<List<AnnotationViewModel>> LoadWorkflowPinAnnotationsForPage(Document document, int pageNumber, LayerViewModel defaultLayer)
        {
            var db = await GetUserDb();
            var pinRepo = await db.GetRepository<WorkflowPin>();
            var workflowRepo = await db.GetRepository<Workflow>();
            var typeRepo = await db.GetRepository<WorkflowType>();
            var statusRepo = await db.GetRepository<WorkflowStatus>();
            var groupRepo = await db.GetRepository<AnnotationGroup>();

            // Fetch the pins linked to this document revision and page
            var pins = await pinRepo.List(x =>
                x.InitialDocumentId == document.InitialRevisionId &&
                x.PageNumber == pageNumber &&
                !x.IsDeleted);

            // Returning early here skips the workflow, type, status and group queries when the
            // page has no pins.
            if (!pins.Any()) return new List<AnnotationViewModel>();

            // Several pins can share one workflow, so the Ids are deduplicated before the single
            // batch query.
            var workflowIds = pins.Select(p => p.WorkflowId).Distinct().ToArray();
            var workflows = await workflowRepo.List(workflowIds, ids => x => ids.Contains(x.Id));
            // The loop reads this lookup with TryGetValue, so a pin whose workflow was not
            // returned gets a null workflow instead of an exception.
            var workflowLookup = workflows.ToDictionary(w => w.Id);

            // Workflows without a type or status Id add nothing here, so their pins end up with a
            // null type or status.
            var typeIds = workflows.Where(w => w.ProjectWorkflowTypeId.HasValue).Select(w => w.ProjectWorkflowTypeId.Value).Distinct().ToList();
            var statusIds = workflows.Where(w => w.ProjectWorkflowStatusId.HasValue).Select(w => w.ProjectWorkflowStatusId.Value).Distinct().ToList();

            var types = await typeRepo.List(x => typeIds.Contains(x.Id));
            var statuses = await statusRepo.List(x => statusIds.Contains(x.Id));

            var typeLookup = types.ToDictionary(t => t.Id);
            var statusLookup = statuses.ToDictionary(s => s.Id);

            // Fetch or create the pseudo group if we need to
            var pseudoGroupArr = await groupRepo.List(x => x.DocumentId == document.Id && x.IsDefault);
            // If more than one default group matches, the first one returned is used.
            var pseudoGroup = pseudoGroupArr.FirstOrDefault();

            if (pseudoGroup == null)
            {
                // When no default group exists, one is built in memory only so that every pin
                // annotation gets the same GroupId.
                pseudoGroup = new AnnotationGroup
                {
                    Id = Guid.NewGuid(),
                    DocumentId = document.Id,
                    ProjectId = document.ProjectId,
                    IsDefault = true,
                    IsActive = true
                };
            }

            var results = new List<AnnotationViewModel>();

            foreach (var pin in pins)
            {
                // A missing workflow stays null, and the null-conditional checks below then leave
                // both type and status null.
                workflowLookup.TryGetValue(pin.WorkflowId, out var workflow);
                WorkflowType? type = null;
                WorkflowStatus? status = null;

                if (workflow?.ProjectWorkflowTypeId != null)
                {
                    typeLookup.TryGetValue(workflow.ProjectWorkflowTypeId.Value, out type);
                }

                if (workflow?.ProjectWorkflowStatusId != null)
                {
                    statusLookup.TryGetValue(workflow.ProjectWorkflowStatusId.Value, out status);
                }

                // Extract the Status color from the DB. Fallback to grey (0x757575) if missing.
                int pinColor = 0x757575;
                // For example, "#FF0000" trims to "FF0000" and parses to 16711680. A non-hex
                // string throws, and the grey fallback is kept.
                if (!string.IsNullOrEmpty(status?.Color))
                {
                    try
                    {
                        string hex = status.Color.TrimStart('#');
                        pinColor = Convert.ToInt32(hex, 16);
                    }
                    catch { /* keep fallback color if parse fails */ }
                }

                // Map to AnnotationType.Reference, reusing the pin's ID
                var pinAnnotation = new Client.Entities.Annotation
                {
                    Id = pin.Id,
                    DocumentId = pin.InitialDocumentId,
                    ProjectId = document.ProjectId,
                    GroupId = pseudoGroup.Id,
                    OwnerId = _accountService.Account.Id,
                    AnnotationType = AnnotationType.Reference,
                    Path = pin.Position,
                    Color = pinColor, 
                    Thickness = 2f,
                    IsActive = !pin.IsDeleted,
                    LayerId = defaultLayer.Id
                };

                // No group view model is passed in, so the annotation is linked to the default
                // group only through the GroupId set above.
                var pinVm = new AnnotationViewModel(pinAnnotation, group: null!, document: document);

                // Set PinInfo for the click callback and hover tooltips
                pinVm.WorkflowPinInfo = CreateWorkflowPinInfo(pin.WorkflowId, workflow, type, status);

                results.Add(pinVm);
            }

            // The results follow the order in which the repository returned the pins, one view
            // model for each pin.
            return results;
        }
    }
}
