namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// What a user may do with a shared takeoff snapshot.
/// </summary>
public enum Permission
{
    VIEW,
    EDIT,
    Write = EDIT,
}
