namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// Which stamp a stamp annotation shows: a user's, a project's or a built-in one.
/// </summary>
public class StampInfo
{
    public StampType Type { get; set; }

    public Guid StampId { get; set; }

    public Guid? UserId { get; set; }

    public Guid? ProjectId { get; set; }

    public bool TransparentBackground { get; set; }
}

public enum StampType
{
    LannoDorStamp,
    UserStamp,
    ProjectStamp,
}
