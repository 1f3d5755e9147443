/*
 * Declares stamp management across three scopes: built-in defaults, per-user stamps and
 * per-project stamps. The URL getters come in pairs. The async form resolves access itself, while
 * the synchronous form takes a shared access signature or a StorageInfo the caller already has.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.Interfaces;

public interface IStampService
{
	Task<Stamp[]> GetDefaultStamps();

	Task<string> GetDefaultStampUrl(Guid stampId);

	string GetDefaultStampUrl(Guid stampId, string sas);

	Task<UserStamp[]> GetUserStamps();

	/// <summary>
	/// The stamp is created from raw bytes and a file extension, and the new UserStamp is returned.
	/// </summary>
	Task<UserStamp> CreateUserStamp(string fileExtension, byte[] data);

	Task DeleteUserStamp(Guid stampId);

	Task<string> GetUserStampUrl(Guid stampId);

	Task<string> GetUserStampUrl(Guid userId, Guid stampId);

	string GetUserStampUrl(Guid stampId, string sas);
	
	Task<Guid> CreateProjectStamp(Guid projectId, string filename, byte[] data);

	Task<string> GetProjectStampUrl(Guid projectId, Guid stampId);

	string GetProjectStampUrl(Guid projectId, Guid stampId, StorageInfo storageInfo);

	/// <summary>
	/// originatingView is typed as object, so any view instance can be passed.
	/// </summary>
	Task<OpenFileResult[]> SelectStampImport(object originatingView);

	Task<OpenFileResult[]> SelectStampOneTime(bool fromGallery);
}
