/*
 * Places, moves and soft-deletes workflow pins on document pages in the local database, and keeps
 * the document's HasWorkflows badge in step with them. Pins are keyed to a document's initial
 * revision, found through the local Document row, so every revision of a document shares one set
 * of pins. A pin's position is stored as the JSON of a single one-point stroke. Writes set IsDirty
 * and signal the shared sync-up subject, while reads return an empty result, or null for export,
 * when the device does not support workflow pins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using MvvmCross;
using LannoDor.Core.Messages;
using LannoDor.Settings;
using LannoDor.Database;
using Newtonsoft.Json;

namespace LannoDor.Core.Services
{
    public partial class WorkflowService
    {
        /// <inheritdoc />
        public async Task<WorkflowPin> CreateWorkflowPin(Guid projectId, Guid workflowId, Guid documentId, int pageNumber,
            LannoDor.Client.Entities.Annotations.Point location, IDatabaseConnection? database = null, Guid? pinId = null)
        {
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var workflowPinRepo = await db.GetRepository<WorkflowPin>();
            var documentRepo = await db.GetRepository<Document>();
            
            // When the document is not stored locally or has no InitialRevisionId, the given id is
            // used as the pin's document key.
            var document = await documentRepo.Find(documentId);
            var initialDocumentId = document?.InitialRevisionId ?? documentId;
            
            // Position is stored in the stroke format used by annotations: one stroke holding only
            // the tapped point.
            var strokes = new LannoDor.Client.Entities.Annotations.Stroke[]
            {
                new ([location])
            };
            var position = JsonConvert.SerializeObject(strokes);
                    
            var pin = new WorkflowPin
            {
                Id = pinId ?? Guid.NewGuid(),
                ProjectId = projectId, 
                WorkflowId = workflowId, 
                InitialDocumentId = initialDocumentId,
                PageNumber = pageNumber,
                Position = position, 
                IsDirty = true,
                IsDeleted = false,
                IsPublished = true,
                DateCreated = DateTimeOffset.Now
            };
            
            await workflowPinRepo.InsertOrUpdate(pin);
            
            // The analytics event is awaited through Safe with a message, after the pin row has
            // already been saved.
            await _analyticsService.Value.TrackEvent("workflow_pin_created", new Dictionary<string, object?>
            {
                { "workflowId", workflowId.ToString() },
                { "documentId", documentId.ToString() },
                { "pageNumber", pageNumber }
            }).Safe("Failed to track workflow pin created event");

            // The badge is set on the initial-revision document; if that row is not stored
            // locally, no badge is changed and no message is sent.
            await UpdateDocumentHasWorkflowsBadge(db, initialDocumentId, hasWorkflows: true);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);

            return pin;
        }

        public async Task UpdateWorkflowPinPosition(Guid pinId, LannoDor.Client.Entities.Annotations.Point newLocation, IDatabaseConnection? database = null)
        {
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var workflowPinRepo = await db.GetRepository<WorkflowPin>();
            var pin = await workflowPinRepo.Find(pinId);
            
            // An unknown pin id returns silently, without saving or signalling a sync up.
            if (pin == null)
            {
                return; 
            }
            
            var strokes = new LannoDor.Client.Entities.Annotations.Stroke[]
            {
                new ([newLocation])
            };
            // Replaces the whole position with a single-point stroke, so the pin keeps only its
            // latest location.
            pin.Position = JsonConvert.SerializeObject(strokes);
            pin.IsDirty = true;
            
            await workflowPinRepo.InsertOrUpdate(pin);
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public async Task DeleteWorkflowPin(Guid pinId, IDatabaseConnection? database = null)
        {
            var db = database ?? await _databaseService.GetUserDatabase(_accountService.Account);
            var workflowPinRepo = await db.GetRepository<WorkflowPin>();

            var pin = await workflowPinRepo.Find(pinId);
            
            if (pin == null)
            {
                return; 
            }
            
            // Soft delete: the row stays with IsDeleted and IsDirty so it can be synced up.
            pin.IsDeleted = true;
            pin.IsDirty = true;
            
            await workflowPinRepo.InsertOrUpdate(pin);
            
            var documentId = pin.InitialDocumentId;
            // This query runs after the upsert, so the pin just deleted is no longer counted. The
            // badge is cleared only when the last pin on the document goes.
            var remainingPins = await workflowPinRepo.List(x => x.InitialDocumentId == documentId && !x.IsDeleted);
            
            await UpdateDocumentHasWorkflowsBadge(db, documentId, remainingPins.Any());
            _shouldSyncUpOnSaveSubject.OnNext(database == null);
        }

        public async Task<WorkflowPin[]> GetWorkflowPinsForDocument(Guid documentId)
        {
            if (!await _deviceInfo.SupportsWorkflowPins(_featureService))
            {
                return Array.Empty<WorkflowPin>();
            }

            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var documentRepo = await db.GetRepository<Document>();
            var workflowPinRepo = await db.GetRepository<WorkflowPin>();

            var document = await documentRepo.Find(documentId);
            // Pins are looked up by initial revision, so any revision id of the same document
            // returns the same pins.
            var initialDocumentId = document?.InitialRevisionId ?? documentId;

            var pins = await workflowPinRepo.List(x => x.InitialDocumentId == initialDocumentId && !x.IsDeleted);
            return pins.ToArray();
        }

        public async Task<WorkflowPin[]?> GetWorkflowPinsForExport(Guid documentId)
        {
            // Null means the device does not support pins, which lets export code tell that apart
            // from an empty pin list.
            return await _deviceInfo.SupportsWorkflowPins(_featureService) 
                ? await GetWorkflowPinsForDocument(documentId) 
                : null;
        }

        public async Task<List<WorkflowPin>> GetWorkflowPins(Guid workflowId)
        {
            if (!await _deviceInfo.SupportsWorkflowPins(_featureService))
            {
                return new List<WorkflowPin>();
            }

            var db = await _databaseService.GetUserDatabase(_accountService.Account);
            var workflowPinRepo = await db.GetRepository<WorkflowPin>();

            var pins = await workflowPinRepo.List(x => x.WorkflowId == workflowId && !x.IsDeleted);
            // Pins come back oldest first by DateCreated.
            return pins.OrderBy(x => x.DateCreated).ToList();
        }

        /// <summary>
        /// Saves HasWorkflows on the local document and publishes DocumentWorkflowUpdatedMessage so
        /// open views can refresh their badge.
        /// </summary>
        private async Task UpdateDocumentHasWorkflowsBadge(IDatabaseConnection db, Guid documentId, bool hasWorkflows)
        {
            var documentRepo = await db.GetRepository<Document>();
            var document = await documentRepo.Find(documentId);
            
            if (document != null)
            {
                document.HasWorkflows = hasWorkflows;
                await documentRepo.Update(document);

                _messenger.Publish(new DocumentWorkflowUpdatedMessage(this, documentId, hasWorkflows));
            }
        }
    }
}
