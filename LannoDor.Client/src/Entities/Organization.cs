/*
 * Stores an organization as a SQLite row keyed by Id, along with the role held in it and flags for
 * trial status and project management.
 */
using SQLite;

namespace LannoDor.Client.Entities
{
    public class Organization
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public OrganizationRole OrganizationRole { get; set; }

        public Guid? AuthorizationServerId { get; set; }

        public Guid? PreviousAuthorizationServerId { get; set; }

        public bool IsTrial { get; set; }

        public bool CanManageProjects { get; set; }
    }

    /// <summary>
    /// Ordered: a role compares greater than the roles it includes.
    /// </summary>
    public enum OrganizationRole
    {
        /// <summary>
        /// Zero, so an organization read without a role gets None, below Member.
        /// </summary>
        None,
        Member,
        Manager,
        Owner,
    }
}
