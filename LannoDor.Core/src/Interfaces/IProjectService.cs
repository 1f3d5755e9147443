/*
 * Declares the asynchronous project operations the core layer depends on. It covers reading
 * project data, roles, users, tags, versions and disciplines, exporting archives, reading and
 * writing settings, and getting storage tokens, URIs and licensed modules. Lookups are keyed by
 * project id. Settings can be read once or observed as a stream.
 */
using System.Diagnostics.CodeAnalysis;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Sync;
using LannoDor.Core.Services.Entities;
using LannoDor.Database;
using LannoDor.Database.Entities;
using Version = LannoDor.Client.Entities.Version;

namespace LannoDor.Core.Interfaces;

public interface IProjectService
{
	IObservable<ProjectSettings> GetAndObserveProjectSettings();

	Task<Project?> GetSimpleProject(Guid id);

	Task<ProjectRole> GetProjectRole(Guid id);

	Task<bool> IsTemplateRequired(Guid projectId);

	Task<bool> IsAdmin(Guid projectId, Guid userId);

	/// <summary>
	/// Both optional parameters have defaults, so callers may pass only the id. currentRevisionOnly
	/// stays false unless set.
	/// </summary>
	Task<ProjectFull> GetProject(Guid id, bool currentRevisionOnly = false, CancellationToken token = default);

	Task<ProjectFull> GetOfflineModeProject(Guid id);

	Task<List<Project>> GetActiveProjects();

	Task<IEnumerable<Version>> GetVersionsOrderedByDateDescending(Guid projectId);

	Task<IEnumerable<string>> GetTagsOrderedByName(Guid projectId, Guid? folderId);

	Task<IEnumerable<User>> GetUsers(Guid projectId, bool skipCurrentUser = false, bool includeDisabled = false,
		bool skipGetFromBackend = false);

	Task<IEnumerable<Discipline>> GetDisciplines(Guid projectId);

	Task<User> GetUser(Guid projectId, Guid userId);

	/// <summary>
	/// This overload takes the selection as optional folder and document id lists plus an optional
	/// name. The filter defaults to null and the archive type to ArchiveType.Archive.
	/// </summary>
	Task<ExportArchiveResponse> Export(Guid projectId,
		bool isShare,
		List<Guid>? folderIds = null,
		List<Guid>? documentIds = null,
		string? name = null,
		ExportArchiveFilter? filter = null,
		ArchiveType archiveType = ArchiveType.Archive);

	/// <summary>
	/// This overload takes the selection as a list of document sets instead of id lists, and it has
	/// no name parameter.
	/// </summary>
	Task<ExportArchiveResponse> Export(Guid projectId,
		bool isShare,
		List<ExportArchiveDocumentSet> documentSets,
		ExportArchiveFilter? filter = null,
		ArchiveType archiveType = ArchiveType.Archive);

	Task<ProjectSettings> GetSettings(Guid projectId);

	Task SetSettings(ProjectSettings settings);

	/// <summary>
	/// The StringSyntax attribute marks path as a composite format string, so tooling treats its
	/// braces as placeholders. The suppression covers the analyzer rule on trivial format strings.
	/// </summary>
	[SuppressMessage("Minor Code Smell", "S4227:Composite format strings should not be trivial",
		Justification = "Will be done by the backend normally")]
	Task<string> GetSharedAccessSignatureForResourceUploadBlob(Guid projectId, [StringSyntax(StringSyntaxAttribute.CompositeFormat)] string path);

	Task<string> GetOrUpdateSharedAccessToken(Guid projectId,
		CancellationToken token = default);

	Task<Uri?> GetStorageUri(Guid projectId);

	Task<StorageInfo> GetStorageInfo(Guid projectId);

	Task NotifyGenerateThumbnailJob(Guid projectId, Guid photoId);

	/// <summary>
	/// When skipGetFromBackend is left false, callers get the default behaviour for fetching.
	/// </summary>
	Task<LicensedModules> GetLicensedModules(Guid projectId, Guid organizationPojectId, bool skipGetFromBackend = false);
}
