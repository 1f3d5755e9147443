/*
 * Archive kinds; ZIP and RAR share the values of Zip and Rar.
 */
namespace LannoDor.Client.Entities
{
    public enum ArchiveType
    {
        None,
        Archive,
        ProjectFolder,
        Zip,
        Rar,
        ZIP = Zip,
        RAR = Rar,
    }
}
