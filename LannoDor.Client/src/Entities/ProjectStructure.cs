using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// What changed in the user's projects since the dates asked for; RequestDate is the server
    /// time of the answer, to ask from next time.
    /// </summary>
    public class ProjectStructure
    {
        public DateTimeOffset RequestDate { get; set; }

        public DateTimeOffset LayersRequestDate { get; set; }

        public DateTimeOffset? IssuesRequestDate { get; set; }

        public Organization[] Organizations { get; set; }

        public Project[] Projects { get; set; }

        public Folder[] Folders { get; set; }

        public Document[] Documents { get; set; }

        public Version[] Versions { get; set; }

        public Issue[] Issues { get; set; }

        public IssueCategory[] IssueCategories { get; set; }

        public IssueType[] IssueTypes { get; set; }
    }
}
