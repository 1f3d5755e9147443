using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// The modules licensed for one project; the Organization* flags tell what the project's
    /// organization holds.
    /// </summary>
    public class LicensedModules : IKeyEntity, IProjectRelatedEntity
    {
        [PrimaryKey]
        public Guid ProjectId { get; set; }

        /// <summary>
        /// The row's key, which is the project id.
        /// </summary>
        [Ignore, JsonIgnore]
        public Guid Id { get => ProjectId; set => ProjectId = value; }

        public bool DailyReport { get; set; }

        public bool Workflow { get; set; }

        public bool CustomForms { get; set; }

        public bool Scheduler { get; set; }

        public bool ChatWithPlans { get; set; }

        public bool OrganizationDailyReport { get; set; }

        public bool OrganizationWorkflow { get; set; }

        public bool OrganizationCustomForms { get; set; }

        public bool OrganizationScheduler { get; set; }
    }
}
