/*
 * Adds two boolean options, both false unless set, to the shared filter item type.
 */
using LannoDor.Core.ViewModels.Filters;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class IssueFilterItemViewModel : FilterItemViewModel
    {
        public bool DocumentOnly { get; set; } = false;
        public bool IssuesOnly { get; set; } = false;
    }
}
