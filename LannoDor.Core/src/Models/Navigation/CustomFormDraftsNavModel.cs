/*
 * Navigation parameter carrying an organization id and a project id.
 */
using System;

namespace LannoDor.Core.Models.Navigation
{
    public class CustomFormDraftsNavModel
    {
        public Guid OrganizationId { get; set; }
        public Guid ProjectId { get; set; }
    }
}
