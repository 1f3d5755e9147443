using Newtonsoft.Json;

namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// The person behind a daily report or workflow row, as the server embeds it.
/// </summary>
public class User
{
    public Guid Id { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    [JsonIgnore]
    public string FullName => $"{FirstName} {LastName}".Trim();
}
