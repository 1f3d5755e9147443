using LannoDor.Client.Entities.IssueTracking;

namespace Models.Notifications
{
    /// <summary>
    /// Object that stores the boolean filter state
    /// according to the columns in the issue list
    /// </summary>
    public class IssueNotificationFilters
    {
        /// <summary>
        /// Only show issues assigned to the user
        /// </summary>
        public bool IsAssignedToUserOnly { get; set; }

        /// <summary>
        /// Only show issues created by the user
        /// </summary>
        public bool IsCreatedByUserOnly { get; set; }

        /// <summary>
        /// Show as many or as few statuses as deemed requested
        /// </summary>
        public IssueStatus[] Statuses { get; set; }
    }
}
