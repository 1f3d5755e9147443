/*
 * What a usage session is about, as SessionDTO.ElementType sends it.
 */
namespace LannoDor.Client.Entities.Stats;

public enum ElementType
{
    Document,
    Module,
    Project,
}
