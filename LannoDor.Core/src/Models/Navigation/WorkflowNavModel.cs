/*
 * Navigation parameter for a workflow in a project; the workflow id and the pin annotation,
 * document and page are nullable, so they may stay unset.
 */
using LannoDor.Client.Entities.Annotations;
using System;

namespace LannoDor.Core.Models.Navigation
{
    public class WorkflowNavModel
    {
        public Guid ProjectId { get; set; }
        public Guid? WorkflowId { get; set; }
        public Guid WorkflowTypeId { get; set; }
        public Guid? PinAnnotationId { get; set; }
        public Guid? PinDocumentId { get; set; }
        public int? PinPageNumber { get; set; }
        public Point PinLocation { get; set; }
    }
}
