namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// One line of a geometry's property list: a title and value, or a key for a computed one.
/// </summary>
public class GeometryProperty
{
    public string Key { get; set; }

    public string Title { get; set; }

    public string Value { get; set; }

    public bool HasIndent { get; set; }
}
