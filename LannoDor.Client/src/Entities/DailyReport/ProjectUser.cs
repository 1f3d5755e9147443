using Newtonsoft.Json;

namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// A user's membership in a project: Id is the membership, UserId the user.
/// </summary>
public class ProjectUser
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public User User { get; set; }

    [JsonIgnore]
    public string FullName => User?.FullName;
}
