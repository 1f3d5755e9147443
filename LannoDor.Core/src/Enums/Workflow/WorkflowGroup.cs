/*
 * The sections that group a workflow item's content.
 */
namespace LannoDor.Core.Enums.Workflow
{
	public enum WorkflowGroup
	{
		General,
		Description,
		Comments,
		RelatedItems,
		AdditionalInformation
	}
}
