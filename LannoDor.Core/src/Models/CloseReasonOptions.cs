/*
 * Close reasons; Done has value 0 and so is the default.
 */
namespace LannoDor.Core.Models
{
    public enum CloseReasonOptions
	{
		Done,
		NonIssue,
		Duplicate,
		Other
	}
}
