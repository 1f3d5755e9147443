/*
 * Converts a stored user session into a session DTO for the given platform. It copies identifiers
 * and duration and converts the start, end and update times to local time, and a missing end time
 * stays null.
 */
using LannoDor.Client.Entities.Stats;
using LannoDor.Database.Entities;

namespace LannoDor.Core.Extensions;

public static class UserSessionExtensions
{
    public static SessionDTO ToSessionDTO(this UserSession userSession, Platform platform) => new SessionDTO()
    {
        Id = userSession.Id,
        Duration = userSession.Duration,
        ElementId = userSession.ElementId,
        ElementType = userSession.ElementType,
        OrganizationId = userSession.OrganizationId,
        ProjectId = userSession.ProjectId,
        StartTime = userSession.StartTime.ToLocalTime(),
        EndTime = userSession.EndTime?.ToLocalTime(),
        UpdatedOn = userSession.UpdatedOn.ToLocalTime(),
        Platform = platform
    };
}
