namespace LannoDor.Client.Entities.SmartPath;

public enum Permission
{
    EDIT,
    VIEW,
    Write,
}
