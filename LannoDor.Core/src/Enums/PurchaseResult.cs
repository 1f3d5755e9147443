/*
 * The outcome of a purchase attempt: error, success or cancelled.
 */
namespace LannoDor.Core.Enums
{
	public enum PurchaseResult
	{
		Error,
		Success,
		Cancelled
	}
}
