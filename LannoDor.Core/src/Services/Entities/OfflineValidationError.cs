/*
 * Offline validation result; None is 0, the default value of the enum.
 */
namespace LannoDor.Core.Services.Entities
{
	public enum OfflineValidationError
	{
		None,
		NoDocuments,
		NotEnoughDiskSpace
	}
}
