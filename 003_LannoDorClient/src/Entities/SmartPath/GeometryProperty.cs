namespace LannoDor.Client.Entities.SmartPath;

public enum GeometryProperty
{
}
