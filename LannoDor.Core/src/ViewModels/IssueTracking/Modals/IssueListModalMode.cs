/*
 * Which issue list a modal shows: Type (0), Category, Location or CustomField.
 */
namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public enum IssueListModalMode
    {
        Type,
        Category,
        Location,
        CustomField
    }
}
