/*
 * Navigation parameter carrying only the id of a project.
 */
using System;

namespace LannoDor.Core.Models.Navigation
{
    public class AgentNavModel
    {
        public Guid ProjectId { get; set; }
    }
}
