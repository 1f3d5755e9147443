/*
 * Carries only the Guid that identifies an issue.
 */
using System;

namespace LannoDor.Core.ViewModels.Viewer
{
	public class IssueAnnotationModel
	{
		public Guid IssueId { get; set; }
	}
}
