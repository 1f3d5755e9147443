/*
 * Navigation parameters tying a pin annotation to a document page in a project, with the pin
 * location held as a string.
 */
using System;

namespace LannoDor.Core.Models.Navigation
{
    public class WorkflowPinLinkNavModel
    {
        public Guid AnnotationId { get; set; }
        public Guid ProjectId { get; set; }
        public Guid WorkflowTypeId { get; set; }
        public string PinLocation { get; set; }
        public Guid DocumentId { get; set; }
        public int PageNumber { get; set; }
    }
}
