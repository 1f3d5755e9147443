/*
 * Mutable download outcome: a success flag and an error message.
 */
namespace LannoDor.Core.Services.Entities
{
	public class DocumentDownloadResult
	{
		public bool IsSuccessful { get; set; }
		public string ErrorMessage { get; set; }
	}
}
