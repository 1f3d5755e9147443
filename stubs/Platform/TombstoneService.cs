// Stands for the platform's ITombstoneService: the desktop host is never killed in the background,
// so there is nothing to restore; a request to reopen a project is recorded.
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Platform;

public class TombstoneService : ITombstoneService
{
    public bool ServicesProperlyInitialized { get; set; }

    public List<Guid> ProjectsToReopen { get; } = new();

    public Task InitializeAndNavigateToProject(Guid projectId)
    {
        lock (ProjectsToReopen) ProjectsToReopen.Add(projectId);
        return Task.CompletedTask;
    }
}
