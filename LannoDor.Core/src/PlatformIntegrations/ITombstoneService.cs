/*
 * Settable initialization flag and an async call that initializes, then navigates to a project.
 */
using System;
using System.Threading.Tasks;

namespace LannoDor.Core.PlatformIntegrations
{
    public interface ITombstoneService
    {
		bool ServicesProperlyInitialized { get; set; }

		Task InitializeAndNavigateToProject(Guid projectId);
	}
}
