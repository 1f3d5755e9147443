/*
 * Two template scopes. Organization is zero, the default.
 */
namespace LannoDor.Client.Entities
{
    public enum TemplateType
    {
        Organization,
        Project,
    }
}
