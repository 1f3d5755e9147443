/*
 * Outcomes of showing a custom form; Submitted is value 0, the default.
 */
namespace LannoDor.Core.Models
{
    public enum CustomFormShowOutcome
	{
		Submitted,
		Saved,
		Cancelled,
		Failed
	}
}
