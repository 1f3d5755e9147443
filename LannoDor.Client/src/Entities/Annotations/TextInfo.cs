/*
 * Carries a description string and a background on/off flag.
 */
namespace LannoDor.Client.Entities.Annotations;

public class TextInfo
{
    public string Description { get; set; }

    public bool HasBackground { get; set; }
}
